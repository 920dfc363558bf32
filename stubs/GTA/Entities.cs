// Stand-in for the game's script host API (GTA): entities, blips and tasks as plain state.
// Tasks are recorded, not carried out: a test plays the game's part.
using GTA.Math;
using System;
using System.Collections.Generic;

namespace GTA
{
	public class Entity
	{
		public Model Model;
		public float Heading, UprightValue = 1;
		public int Health = 100;
		public Vector3 Velocity;
		public bool IsPersistent = true, IsOnScreen, HasCollidedWithAnything;
		public Blip CurrentBlip;
		bool Deleted;

		public virtual Vector3 Position { get; set; }
		public Vector3 ForwardVector => new Vector3(-MathF.Sin(Heading * MathF.PI / 180), MathF.Cos(Heading * MathF.PI / 180), 0);
		public Vector3 RightVector => new Vector3(MathF.Cos(Heading * MathF.PI / 180), MathF.Sin(Heading * MathF.PI / 180), 0);
		public bool IsDead => Health <= 0;
		public bool IsAlive => !IsDead;

		public bool Exists() => !Deleted;
		/// <summary>
		/// Only flags the entity and removes its blip, so it stays in World.Entities, while the
		/// game's Delete takes it out of the world.
		/// </summary>
		public void Delete() { Deleted = true; CurrentBlip?.Remove(); }
		public void MarkAsNoLongerNeeded() => IsPersistent = false;
		public bool IsInRangeOf(Vector3 position, float range) => Position.DistanceTo(position) < range;
		public bool IsTouching(Entity e) => IsInRangeOf(e.Position, (Model.GetDimensions().Y + e.Model.GetDimensions().Y) / 2);
		public Blip AddBlip() => CurrentBlip = new Blip();
	}

	public class Vehicle : Entity
	{
		/// <summary>
		/// Seat 0 is the driver's, the rest are passenger seats.
		/// </summary>
		public Ped[] Seats;
		public int Livery = -1;
		public VehicleColor PrimaryColor, SecondaryColor, PearlescentColor;
		public bool CanTiresBurst = true, IsStoppedAtTrafficLights, IsOnAllWheels = true;
		public float EngineHealth = 1000;

		public int PassengerSeats => Seats.Length - 1;
		public Ped Driver => Seats[0];
		public float Speed { get => Velocity.Length(); set => Velocity = ForwardVector * value; }
	}

	public class Ped : Entity
	{
		public int RelationshipGroup, TaskSequenceProgress = -1;
		public bool AlwaysKeepTask, BlockPermanentEvents, IsInCombat, InCover;
		public Ped CombatTarget;
		public float DrivingSpeed;
		public DrivingStyle DrivingStyle;
		public Vehicle CurrentVehicle;
		public WeaponCollection Weapons = new WeaponCollection();
		public List<string> TaskLog = new List<string>();

		public Tasks Task => new Tasks(this);
		public override Vector3 Position { get => CurrentVehicle != null ? CurrentVehicle.Position : base.Position; set => base.Position = value; }
		public bool IsOnFoot => CurrentVehicle == null;
		public bool IsInVehicle(Vehicle v) => CurrentVehicle == v;
		public bool IsInCombatAgainst(Ped p) => IsInCombat && CombatTarget == p;
		/// <summary>
		/// The argument is ignored here, while the game's cover native takes it into account.
		/// </summary>
		public bool IsInCover(bool expectUseWeapon) => InCover;

		/// <summary>
		/// Puts the ped in the seat, setting out whoever sat there; Any takes the first free passenger seat.
		/// </summary>
		public void SetIntoVehicle(Vehicle v, VehicleSeat seat)
		{
			int i = seat == VehicleSeat.Any ? Array.IndexOf(v.Seats, null, 1) : (int)seat + 1;
			if (i < 0) return;
			if (CurrentVehicle != null) CurrentVehicle.Seats[Array.IndexOf(CurrentVehicle.Seats, this)] = null;
			if (v.Seats[i] != null) v.Seats[i].CurrentVehicle = null;
			v.Seats[i] = this;
			CurrentVehicle = v;
		}
	}

	public class Tasks
	{
		readonly Ped Ped;
		public Tasks(Ped ped) { Ped = ped; }

		public void EnterVehicle(Vehicle v, VehicleSeat seat, int timeout, float speed) => Ped.TaskLog.Add("EnterVehicle " + v.Model + " " + seat);
		public void DriveTo(Vehicle v, Vector3 target, float radius, float speed, int style) => Ped.TaskLog.Add("DriveTo " + target);

		public void PerformSequence(TaskSequence sequence)
		{
			Ped.TaskLog.AddRange(sequence.Tasks);
			Ped.TaskSequenceProgress = 0;
		}
	}

	/// <summary>
	/// Task natives called between its creation and Close are queued in it.
	/// </summary>
	public class TaskSequence : IDisposable
	{
		internal static TaskSequence Open;
		public List<string> Tasks = new List<string>();
		public TaskSequence() { Open = this; }
		public void Close() => Open = null;
		/// <summary>
		/// Empty here, while the library's Dispose clears the sequence in the game.
		/// </summary>
		public void Dispose() { }
	}

	public class Blip
	{
		public BlipColor Color;
		public BlipSprite Sprite = BlipSprite.Standard;
		public float Scale;
		public bool IsShortRange;
		public int Alpha = 255;
		bool Removed;

		public bool Exists() => !Removed;
		public void Remove() => Removed = true;
	}

	public class WeaponCollection
	{
		public List<WeaponHash> Given = new List<WeaponHash>();
		public void Give(WeaponHash weapon, int ammo, bool equipNow, bool isAmmoLoaded) => Given.Add(weapon);
	}
}
