// Stand-in for the game's PlayerDataTest: the unlock-condition object a tool holds; the mod only creates an empty one.
using System;

[Serializable]
public class PlayerDataTest
{
}
