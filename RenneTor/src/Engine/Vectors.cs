/*
 * Value types for the editor's geometry: double-precision vectors, a position-only transform,
 * rays, planes and colours. The scene window casts a screen ray onto the Z = 0 plane with them, so
 * Plane.Intersects and Ray.GetPointOnRay work as a pair. The scale that Intersects returns is the
 * factor GetPointOnRay applies to the direction.
 */
using System;

namespace RenneTor
{
    public struct Vector2
    {
        public double X;
        public double Y;

        public Vector2(double x, double y)
        {
            X = x;
            Y = y;
        }
    }

    public struct Vector3
    {
        public double X;
        public double Y;
        public double Z;

        public static readonly Vector3 Zero = new Vector3(0, 0, 0);

        public Vector3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3 operator *(Vector3 v, double s) => new Vector3(v.X * s, v.Y * s, v.Z * s);

        public static double Dot(Vector3 a, Vector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        /// <summary>
        /// Euclidean length: (3,4,0) gives 5.
        /// </summary>
        public double Length() => Math.Sqrt(Dot(this, this));

        public override string ToString() => $"{X} {Y} {Z}";
    }

    /// <summary>
    /// Immutable, so moving an object means replacing its Transform.
    /// </summary>
    public class Transform
    {
        public Vector3 Position { get; }

        public Transform(Vector3 position)
        {
            Position = position;
        }

        public override string ToString() => Position.ToString();
    }

    public struct Ray
    {
        public Vector3 Origin;
        public Vector3 Direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            Origin = origin;
            Direction = direction;
        }

        /// <summary>
        /// Scale counts in direction lengths, so 0 gives the origin and 1 gives GetEndPoint.
        /// </summary>
        public Vector3 GetPointOnRay(double scale) => Origin + Direction * scale;

        public Vector3 GetEndPoint() => Origin + Direction;
    }

    /// <summary>
    /// The points P with Dot(Normal, P) + Distance = 0.
    /// </summary>
    public struct Plane
    {
        public Vector3 Normal;
        public double Distance;

        /// <summary>
        /// Distance is -Dot(normal, point): point (0,0,2) with normal (0,0,1) gives -2, so exactly
        /// the points with Z = 2 satisfy the equation.
        /// </summary>
        public static Plane FromPointAndNormal(Vector3 point, Vector3 normal)
        {
            return new Plane { Normal = normal, Distance = -Vector3.Dot(normal, point) };
        }

        /// <summary>
        /// False when the ray runs parallel to the plane; else scale gives the point on the ray.
        /// </summary>
        public bool Intersects(Ray ray, out double scale)
        {
            // For origin (0,0,10), direction (0,0,-1) and the Z = 0 plane, d is -1 and scale is
            // -(10 + 0) / -1 = 10, the point (0,0,0). Neither vector must be unit length, and a
            // negative scale means the plane lies behind the origin.
            var d = Vector3.Dot(Normal, ray.Direction);
            scale = d != 0 ? -(Vector3.Dot(Normal, ray.Origin) + Distance) / d : 0;
            return d != 0;
        }
    }

    public struct ColorValue
    {
        public double Red;
        public double Green;
        public double Blue;
        public double Alpha;

        public ColorValue(double red, double green, double blue, double alpha = 1)
        {
            Red = red;
            Green = green;
            Blue = blue;
            Alpha = alpha;
        }
    }
}
