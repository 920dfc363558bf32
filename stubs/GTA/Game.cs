// Stand-in for the game's script host API (GTA): the game, its world, models, scripts and text display.
// Plain state and no physics or AI: what the code or a test sets stays set.
using GTA.Math;
using System;
using System.Collections.Generic;

namespace GTA
{
	public enum BlipColor { White, Red }
	public enum BlipSprite { Standard = 1 }
	public enum DrivingStyle { }
	public enum VehicleColor { }
	public enum VehicleSeat { Any = -2, Driver = -1 }
	public enum WeaponHash { }

	public static class Game
	{
		public static int GameTime;
		public static Player Player = new Player();

		/// <summary>
		/// The game's case-insensitive string hash (one-at-a-time); 0 for no string.
		/// </summary>
		public static int GenerateHash(string text)
		{
			uint h = 0;
			foreach (char c in (text ?? "").ToLowerInvariant()) { h += c; h += h << 10; h ^= h >> 6; }
			h += h << 3; h ^= h >> 11; h += h << 15;
			return (int)h;
		}
	}

	public class Player
	{
		public Ped Character = new Ped { Model = "player_zero" };
	}

	public struct Model
	{
		// Models this game has: kind (v vehicle, h helicopter, p ped), width, length, height, passenger seats.
		static readonly Dictionary<int, (char Kind, Vector3 Size, int Seats)> Table = new Dictionary<int, (char, Vector3, int)>();
		static Model()
		{
			foreach (var (name, kind, w, l, seats) in new[] { ("dubsta", 'v', 2.2f, 5f, 3), ("stockade", 'v', 2.6f, 6.2f, 3),
				("packer", 'v', 2.6f, 8f, 1), ("trailers", 'v', 2.6f, 12f, 0), ("buzzard", 'h', 3f, 10f, 3),
				("player_zero", 'p', 0.5f, 0.5f, 0), ("s_m_m_armoured_01", 'p', 0.5f, 0.5f, 0), ("s_m_y_swat_01", 'p', 0.5f, 0.5f, 0) })
				Table[Game.GenerateHash(name)] = (kind, new Vector3(w, l, kind == 'p' ? 1.8f : 2f), seats);
		}

		public string Name;
		public int Hash;
		public Model(string name) { Name = name; Hash = Game.GenerateHash(name); }
		public static implicit operator Model(string name) => new Model(name);

		public bool IsValid => Table.ContainsKey(Hash);
		public bool IsVehicle => IsValid && Table[Hash].Kind != 'p';
		public bool IsHelicopter => IsValid && Table[Hash].Kind == 'h';
		public bool IsPed => IsValid && Table[Hash].Kind == 'p';
		public Vector3 GetDimensions() => Table[Hash].Size;
		internal int PassengerSeats => Table[Hash].Seats;

		public static bool operator ==(Model a, Model b) => a.Hash == b.Hash;
		public static bool operator !=(Model a, Model b) => a.Hash != b.Hash;
		public override bool Equals(object o) => o is Model m && m == this;
		public override int GetHashCode() => Hash;
		public override string ToString() => Name;
	}

	public static class World
	{
		/// <summary>
		/// Every entity the scripts created, in order.
		/// </summary>
		public static List<Entity> Entities = new List<Entity>();
		public static List<Vector3> BulletImpacts = new List<Vector3>();
		public static int RoadNodeFlags;

		public static Vehicle CreateVehicle(Model model, Vector3 position, float heading)
		{
			if (!model.IsVehicle) return null;
			Vehicle v = new Vehicle { Model = model, Position = position, Heading = heading, Seats = new Ped[model.PassengerSeats + 1] };
			Entities.Add(v);
			return v;
		}

		public static Ped CreatePed(Model model, Vector3 position)
		{
			if (!model.IsPed) return null;
			Ped p = new Ped { Model = model, Position = position };
			Entities.Add(p);
			return p;
		}

		/// <summary>
		/// There is no map: streets lie on the ground, at height 0.
		/// </summary>
		public static Vector3 GetNextPositionOnStreet(Vector3 position) => new Vector3(position.X, position.Y, 0);

		public static int AddRelationshipGroup(string name) => Game.GenerateHash(name);
	}

	public abstract class Script
	{
		public event EventHandler Tick, Aborted;

		// The host raises these: Tick every frame, Aborted when the scripts are unloaded.
		public void RaiseTick() => Tick?.Invoke(this, EventArgs.Empty);
		public void RaiseAborted() => Aborted?.Invoke(this, EventArgs.Empty);
	}

	public static class UI
	{
		public static List<string> Shown = new List<string>();

		public static void ShowSubtitle(string text, int duration)
		{
			Shown.Add(text);
			Console.WriteLine("[shown " + duration + " ms] " + text);
		}
	}
}
