// Stand-in for the test build only: the WPF types that the linked mesh files (StlModel,
// ReliefModel, CadMeshKernel.Smooth, MillRotaryToolpathGenerator) use, which this net10.0 project
// cannot load. Only the members those files call are here.
namespace System.Windows
{
    public struct Rect { }
}

namespace System.Windows.Media.Media3D
{
    public struct Point3D(double x, double y, double z)
    {
        public double X = x, Y = y, Z = z;
        public static Point3D operator +(Point3D p, Vector3D v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
    }

    public struct Vector3D(double x, double y, double z)
    {
        public double X = x, Y = y, Z = z;
        public readonly double LengthSquared => X * X + Y * Y + Z * Z;
        public void Normalize() { double l = Math.Sqrt(LengthSquared); X /= l; Y /= l; Z /= l; }
        public static Vector3D operator *(Vector3D v, double s) => new(v.X * s, v.Y * s, v.Z * s);
    }

    public struct Matrix3D
    {
        public static Matrix3D Identity => default;
    }
}
