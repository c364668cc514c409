// Stand-in for the Melmedex Study host: units (Quantity, unit systems) and the maths objects
// (vectors, points, quaternions, 4x4 transforms, boxes) with the arithmetic their callers rely on.
using System;
using System.Collections.Generic;

namespace Melmedex.Core.Units
{
    public class Quantity
    {
        private static readonly Dictionary<string, double> ToBase = new()
        {
            { "m", 1 }, { "mm", 1e-3 }, { "radian", 1 }, { "degree", Math.PI / 180 }
        };

        public Quantity(double value, string unit)
        {
            Value = value;
            Unit = unit;
        }

        public double Value { get; }

        public string Unit { get; }

        public double GetConvertedValue(string unit) => Value * ToBase[Unit] / ToBase[unit];

        public override string ToString() => $"{Value:0.######} {Unit}";
    }

    /// <summary>The unit used for each quantity name.</summary>
    public class UnitSystem
    {
        public static readonly UnitSystem SI = new("m", "m^3", "kg m^2");
        public static readonly UnitSystem MillimetreKilogram = new("mm", "mm^3", "kg mm^2");

        private readonly Dictionary<string, string> _units;

        public UnitSystem(string length, string volume, string momentOfInertia)
        {
            _units = new Dictionary<string, string>
            {
                { "Length", length }, { "Volume", volume }, { "Moment of Inertia of Mass", momentOfInertia }, { "Angle", "radian" }
            };
        }

        public string GetUnit(string quantityName) => _units[quantityName];
    }

    public static class UnitsManager
    {
        public static UnitSystem UserUnitSystem { get; set; } = UnitSystem.SI;

        public static UnitSystem GetUserUnitSystem() => UserUnitSystem;

        public static string GetUserUnitForQuantity(string quantityName) => UserUnitSystem.GetUnit(quantityName);

        public static string GetQuantityUnitForUnitSystem(UnitSystem unitSystem, string quantityName) => unitSystem.GetUnit(quantityName);
    }
}

namespace Melmedex.Libraries.MathObjects
{
    public class Vector3D
    {
        public Vector3D() { }

        public Vector3D(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double[] VectorToArray() => new[] { X, Y, Z };

        public double Dot(Vector3D other) => X * other.X + Y * other.Y + Z * other.Z;

        public static Vector3D operator -(Vector3D a, Vector3D b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    }

    public class Point3D
    {
        public Point3D(double[] coordinates)
        {
            X = coordinates[0];
            Y = coordinates[1];
            Z = coordinates[2];
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public Vector3D ToVector() => new(X, Y, Z);
    }

    /// <summary>Unit quaternion w + xi + yj + zk.</summary>
    public class Quaternion
    {
        public Quaternion() : this(1, 0, 0, 0) { }

        public Quaternion(double w, double x, double y, double z)
        {
            DW = w;
            DX = x;
            DY = y;
            DZ = z;
        }

        public double DW { get; }
        public double DX { get; }
        public double DY { get; }
        public double DZ { get; }

        /// <summary>Components in the order W, X, Y, Z.</summary>
        public double[] GetComponents() => new[] { DW, DX, DY, DZ };

        public static Quaternion FromAxisAngle(Vector3D axis, double angle)
        {
            var s = Math.Sin(angle / 2) / Math.Sqrt(axis.Dot(axis));
            return new Quaternion(Math.Cos(angle / 2), axis.X * s, axis.Y * s, axis.Z * s);
        }

        public Quaternion Conjugate() => new(DW, -DX, -DY, -DZ);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.DW * b.DW - a.DX * b.DX - a.DY * b.DY - a.DZ * b.DZ,
            a.DW * b.DX + a.DX * b.DW + a.DY * b.DZ - a.DZ * b.DY,
            a.DW * b.DY - a.DX * b.DZ + a.DY * b.DW + a.DZ * b.DX,
            a.DW * b.DZ + a.DX * b.DY - a.DY * b.DX + a.DZ * b.DW);
    }

    /// <summary>Rigid 4x4 transform: rotation in the upper 3x3, translation in the last column.</summary>
    public class Transform4x4
    {
        private readonly double[,] _m;

        public Transform4x4() : this(new double[,] { { 1, 0, 0, 0 }, { 0, 1, 0, 0 }, { 0, 0, 1, 0 }, { 0, 0, 0, 1 } }) { }

        public Transform4x4(double[,] matrix) => _m = (double[,])matrix.Clone();

        public static Transform4x4 FromRows(double[] row1, double[] row2, double[] row3, double[] row4)
        {
            var m = new double[4, 4];
            var rows = new[] { row1, row2, row3, row4 };
            for (var i = 0; i < 4; i++)
                for (var j = 0; j < 4; j++)
                    m[i, j] = rows[i][j];
            return new Transform4x4(m);
        }

        public static Transform4x4 FromQuaternionAndTranslation(Quaternion q, Vector3D t)
        {
            double w = q.DW, x = q.DX, y = q.DY, z = q.DZ;
            return new Transform4x4(new double[,]
            {
                { 1 - 2 * (y * y + z * z), 2 * (x * y - w * z), 2 * (x * z + w * y), t.X },
                { 2 * (x * y + w * z), 1 - 2 * (x * x + z * z), 2 * (y * z - w * x), t.Y },
                { 2 * (x * z - w * y), 2 * (y * z + w * x), 1 - 2 * (x * x + y * y), t.Z },
                { 0, 0, 0, 1 }
            });
        }

        public double[,] GetTransformAsMatrix() => (double[,])_m.Clone();

        public double[] GetTranslationArray() => new[] { _m[0, 3], _m[1, 3], _m[2, 3] };

        public Vector3D GetAxis(int column) => new(_m[0, column], _m[1, column], _m[2, column]);

        /// <summary>Inverse of a rigid transform.</summary>
        public Transform4x4 Inverse()
        {
            var r = new double[4, 4];
            for (var i = 0; i < 3; i++)
            {
                for (var j = 0; j < 3; j++)
                    r[i, j] = _m[j, i];
                r[i, 3] = -(_m[0, i] * _m[0, 3] + _m[1, i] * _m[1, 3] + _m[2, i] * _m[2, 3]);
            }
            r[3, 3] = 1;
            return new Transform4x4(r);
        }

        public static Transform4x4 operator *(Transform4x4 a, Transform4x4 b)
        {
            var r = new double[4, 4];
            for (var i = 0; i < 4; i++)
                for (var j = 0; j < 4; j++)
                    for (var k = 0; k < 4; k++)
                        r[i, j] += a._m[i, k] * b._m[k, j];
            return new Transform4x4(r);
        }

        public void RetrieveQuaternionAndTranslation(ref Vector3D translation, ref Quaternion quaternion)
        {
            translation = new Vector3D(_m[0, 3], _m[1, 3], _m[2, 3]);
            double trace = _m[0, 0] + _m[1, 1] + _m[2, 2], w, x, y, z;
            if (trace > 0)
            {
                var s = 2 * Math.Sqrt(trace + 1);
                (w, x, y, z) = (s / 4, (_m[2, 1] - _m[1, 2]) / s, (_m[0, 2] - _m[2, 0]) / s, (_m[1, 0] - _m[0, 1]) / s);
            }
            else if (_m[0, 0] > _m[1, 1] && _m[0, 0] > _m[2, 2])
            {
                var s = 2 * Math.Sqrt(1 + _m[0, 0] - _m[1, 1] - _m[2, 2]);
                (w, x, y, z) = ((_m[2, 1] - _m[1, 2]) / s, s / 4, (_m[0, 1] + _m[1, 0]) / s, (_m[0, 2] + _m[2, 0]) / s);
            }
            else if (_m[1, 1] > _m[2, 2])
            {
                var s = 2 * Math.Sqrt(1 + _m[1, 1] - _m[0, 0] - _m[2, 2]);
                (w, x, y, z) = ((_m[0, 2] - _m[2, 0]) / s, (_m[0, 1] + _m[1, 0]) / s, s / 4, (_m[1, 2] + _m[2, 1]) / s);
            }
            else
            {
                var s = 2 * Math.Sqrt(1 + _m[2, 2] - _m[0, 0] - _m[1, 1]);
                (w, x, y, z) = ((_m[1, 0] - _m[0, 1]) / s, (_m[0, 2] + _m[2, 0]) / s, (_m[1, 2] + _m[2, 1]) / s, s / 4);
            }
            quaternion = w < 0 ? new Quaternion(-w, -x, -y, -z) : new Quaternion(w, x, y, z);
        }
    }

    public class BoxMinMax
    {
        private readonly Vector3D _min;
        private readonly Vector3D _max;

        public BoxMinMax(Vector3D min, Vector3D max)
        {
            _min = min;
            _max = max;
        }

        public Vector3D GetMinCoord() => _min;

        public Vector3D GetMaxCoord() => _max;
    }
}

namespace Melmedex.Study.Core.MathObjects
{
    using Melmedex.Libraries.MathObjects;

    /// <summary>A point with a length unit.</summary>
    public class Point3DUnited
    {
        private readonly double[] _values;

        public Point3DUnited(string unit, Vector3D vector) : this(unit, vector.VectorToArray()) { }

        public Point3DUnited(string unit, double[] values)
        {
            Unit = unit;
            _values = (double[])values.Clone();
        }

        public string Unit { get; }

        public double[] ToDoubleValueArray() => (double[])_values.Clone();

        public override string ToString() => $"({_values[0]:0.####}, {_values[1]:0.####}, {_values[2]:0.####}) {Unit}";
    }

    public static class Transform4x4Extensions
    {
        public static void RetrieveQuaternionAndTranslation(this Transform4x4 transform, out Vector3D translation, out Quaternion quaternion)
        {
            translation = new Vector3D();
            quaternion = new Quaternion();
            transform.RetrieveQuaternionAndTranslation(ref translation, ref quaternion);
        }
    }
}
