// Stand-in for Unity's Matrix4x4: a 4x4 transform matrix (row m<row><column>) with multiplication.
namespace UnityEngine
{
    /// <summary>
    /// Unity's Matrix4x4 also has an indexer, inverse, transpose and point-multiplication methods,
    /// and its Ortho and Perspective are public. This stub has only the identity matrix and the *
    /// operator in public.
    /// </summary>
    public struct Matrix4x4
    {
        public float m00, m01, m02, m03;
        public float m10, m11, m12, m13;
        public float m20, m21, m22, m23;
        public float m30, m31, m32, m33;

        public static Matrix4x4 identity
        {
            get
            {
                Matrix4x4 m = new Matrix4x4();
                m.m00 = 1f;
                m.m11 = 1f;
                m.m22 = 1f;
                m.m33 = 1f;
                return m;
            }
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            float[] x = a.ToArray();
            float[] y = b.ToArray();
            float[] r = new float[16];
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    float sum = 0f;
                    for (int k = 0; k < 4; k++)
                    {
                        sum += x[row * 4 + k] * y[k * 4 + col];
                    }
                    r[row * 4 + col] = sum;
                }
            }
            return FromArray(r);
        }

        internal static Matrix4x4 WorldToCamera(Vector3 position, Quaternion rotation)
        {
            Quaternion inverse = Quaternion.Inverse(rotation);
            Vector3 right = inverse * new Vector3(1f, 0f, 0f);
            Vector3 up = inverse * new Vector3(0f, 1f, 0f);
            Vector3 forward = inverse * new Vector3(0f, 0f, 1f);
            Matrix4x4 m = identity;
            m.m00 = right.x; m.m01 = up.x; m.m02 = forward.x;
            m.m10 = right.y; m.m11 = up.y; m.m12 = forward.y;
            m.m20 = -right.z; m.m21 = -up.z; m.m22 = -forward.z;
            Vector3 t = inverse * position;
            m.m03 = -t.x;
            m.m13 = -t.y;
            m.m23 = t.z;
            return m;
        }

        internal static Matrix4x4 Ortho(float left, float right, float bottom, float top, float near, float far)
        {
            Matrix4x4 m = identity;
            m.m00 = 2f / (right - left);
            m.m11 = 2f / (top - bottom);
            m.m22 = -2f / (far - near);
            m.m03 = -(right + left) / (right - left);
            m.m13 = -(top + bottom) / (top - bottom);
            m.m23 = -(far + near) / (far - near);
            return m;
        }

        internal static Matrix4x4 Perspective(float fov, float aspect, float near, float far)
        {
            float f = 1f / Mathf.Tan(fov * 0.5f * Mathf.Deg2Rad);
            Matrix4x4 m = new Matrix4x4();
            m.m00 = f / aspect;
            m.m11 = f;
            m.m22 = (far + near) / (near - far);
            m.m23 = 2f * far * near / (near - far);
            m.m32 = -1f;
            return m;
        }

        private float[] ToArray()
        {
            return new[] { m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33 };
        }

        private static Matrix4x4 FromArray(float[] v)
        {
            Matrix4x4 m = new Matrix4x4();
            m.m00 = v[0]; m.m01 = v[1]; m.m02 = v[2]; m.m03 = v[3];
            m.m10 = v[4]; m.m11 = v[5]; m.m12 = v[6]; m.m13 = v[7];
            m.m20 = v[8]; m.m21 = v[9]; m.m22 = v[10]; m.m23 = v[11];
            m.m30 = v[12]; m.m31 = v[13]; m.m32 = v[14]; m.m33 = v[15];
            return m;
        }
    }
}
