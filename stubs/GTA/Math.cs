// Stand-in for the game's script host API (GTA.Math): only the members this project calls.
using System;

namespace GTA.Math
{
	public struct Vector3
	{
		static readonly Random Rand = new Random();
		public float X, Y, Z;

		public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

		public static Vector3 Zero => new Vector3();
		public float Length() => MathF.Sqrt(X * X + Y * Y + Z * Z);
		public float DistanceTo(Vector3 v) => (this - v).Length();

		/// <summary>
		/// A random point on the level of this one, at most distance away.
		/// </summary>
		public Vector3 Around(float distance)
		{
			float a = (float)(Rand.NextDouble() * 2 * System.Math.PI);
			return this + new Vector3(MathF.Cos(a), MathF.Sin(a), 0) * (distance * (float)Rand.NextDouble());
		}

		public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
		public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
		public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.X * f, a.Y * f, a.Z * f);
		public static bool operator ==(Vector3 a, Vector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
		public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
		public override bool Equals(object o) => o is Vector3 v && v == this;
		public override int GetHashCode() => HashCode.Combine(X, Y, Z);
		public override string ToString() => $"({X:0.#}, {Y:0.#}, {Z:0.#})";
	}
}
