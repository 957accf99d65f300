// Stand-in for UnityEngine's Matrix4x4 (Unity is not available here): real 4x4 transform math (column vectors, mRC = row R, column C), only the members the project calls.
using System;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's Matrix4x4, this stub has no * operator for matrices or vectors, no == or !=,
    /// and no MultiplyPoint, determinant or transpose; points and directions go only through
    /// MultiplyPoint3x4 and MultiplyVector.
    /// </summary>
    [Serializable]
    public struct Matrix4x4 : IEquatable<Matrix4x4>
    {
        public float m00, m10, m20, m30;
        public float m01, m11, m21, m31;
        public float m02, m12, m22, m32;
        public float m03, m13, m23, m33;

        public Matrix4x4(Vector4 column0, Vector4 column1, Vector4 column2, Vector4 column3)
        {
            m00 = column0.x; m10 = column0.y; m20 = column0.z; m30 = column0.w;
            m01 = column1.x; m11 = column1.y; m21 = column1.z; m31 = column1.w;
            m02 = column2.x; m12 = column2.y; m22 = column2.z; m32 = column2.w;
            m03 = column3.x; m13 = column3.y; m23 = column3.z; m33 = column3.w;
        }

        public float this[int row, int column]
        {
            get => this[row + column * 4];
            set => this[row + column * 4] = value;
        }

        /// Column-major index: 0..3 is the first column.
        public float this[int index]
        {
            get => index switch
            {
                0 => m00, 1 => m10, 2 => m20, 3 => m30,
                4 => m01, 5 => m11, 6 => m21, 7 => m31,
                8 => m02, 9 => m12, 10 => m22, 11 => m32,
                12 => m03, 13 => m13, 14 => m23, 15 => m33,
                _ => throw new IndexOutOfRangeException("Invalid matrix index!"),
            };
            set
            {
                switch (index)
                {
                    case 0: m00 = value; break;
                    case 1: m10 = value; break;
                    case 2: m20 = value; break;
                    case 3: m30 = value; break;
                    case 4: m01 = value; break;
                    case 5: m11 = value; break;
                    case 6: m21 = value; break;
                    case 7: m31 = value; break;
                    case 8: m02 = value; break;
                    case 9: m12 = value; break;
                    case 10: m22 = value; break;
                    case 11: m32 = value; break;
                    case 12: m03 = value; break;
                    case 13: m13 = value; break;
                    case 14: m23 = value; break;
                    case 15: m33 = value; break;
                    default: throw new IndexOutOfRangeException("Invalid matrix index!");
                }
            }
        }

        public static Matrix4x4 zero => new Matrix4x4();
        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

        public Vector4 GetColumn(int index) => new Vector4(this[0, index], this[1, index], this[2, index], this[3, index]);

        /// Affine transform of a point (rotation, scale and translation; ignores the last row).
        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            m00 * p.x + m01 * p.y + m02 * p.z + m03,
            m10 * p.x + m11 * p.y + m12 * p.z + m13,
            m20 * p.x + m21 * p.y + m22 * p.z + m23);

        /// Transform of a direction (no translation).
        public Vector3 MultiplyVector(Vector3 v) => new Vector3(
            m00 * v.x + m01 * v.y + m02 * v.z,
            m10 * v.x + m11 * v.y + m12 * v.z,
            m20 * v.x + m21 * v.y + m22 * v.z);

        /// Inverse by cofactors; the zero matrix when this one is singular.
        public Matrix4x4 inverse
        {
            get
            {
                Cofactors(out Matrix4x4 cof);
                float det = m00 * cof.m00 + m01 * cof.m01 + m02 * cof.m02 + m03 * cof.m03;
                if (MathF.Abs(det) < 1e-30f) return zero;
                var inv = new Matrix4x4();
                for (int r = 0; r < 4; r++)
                {
                    for (int c = 0; c < 4; c++) inv[r, c] = cof[c, r] / det;
                }
                return inv;
            }
        }

        void Cofactors(out Matrix4x4 cof)
        {
            cof = new Matrix4x4();
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    float minor = Minor3(r, c);
                    cof[r, c] = ((r + c) & 1) == 0 ? minor : -minor;
                }
            }
        }

        float Minor3(int skipRow, int skipCol)
        {
            Span<float> m = stackalloc float[9];
            int k = 0;
            for (int r = 0; r < 4; r++)
            {
                if (r == skipRow) continue;
                for (int c = 0; c < 4; c++)
                {
                    if (c == skipCol) continue;
                    m[k++] = this[r, c];
                }
            }
            return m[0] * (m[4] * m[8] - m[5] * m[7]) - m[1] * (m[3] * m[8] - m[5] * m[6]) + m[2] * (m[3] * m[7] - m[4] * m[6]);
        }

        /// Translation * Rotation * Scale: scales, then rotates, then moves.
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector3 x = q * Vector3.right * s.x, y = q * Vector3.up * s.y, z = q * Vector3.forward * s.z;
            return new Matrix4x4(x, y, z, new Vector4(pos.x, pos.y, pos.z, 1f));
        }

        public bool Equals(Matrix4x4 other)
        {
            for (int i = 0; i < 16; i++)
            {
                if (!this[i].Equals(other[i])) return false;
            }
            return true;
        }

        public override bool Equals(object other) => other is Matrix4x4 m && Equals(m);
        public override int GetHashCode() => HashCode.Combine(GetColumn(0), GetColumn(1), GetColumn(2), GetColumn(3));

        public override string ToString()
        {
            var ci = CultureInfo.InvariantCulture;
            return string.Format(ci, "{0:F5}\t{1:F5}\t{2:F5}\t{3:F5}\n", m00, m01, m02, m03)
                + string.Format(ci, "{0:F5}\t{1:F5}\t{2:F5}\t{3:F5}\n", m10, m11, m12, m13)
                + string.Format(ci, "{0:F5}\t{1:F5}\t{2:F5}\t{3:F5}\n", m20, m21, m22, m23)
                + string.Format(ci, "{0:F5}\t{1:F5}\t{2:F5}\t{3:F5}\n", m30, m31, m32, m33);
        }
    }
}
