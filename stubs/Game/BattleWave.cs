// Stand-in for the game's BattleWave: one wave of enemies of a BattleScene.
using UnityEngine;

public class BattleWave : MonoBehaviour
{
}
