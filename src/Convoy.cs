using GTA;
using GTA.Math;
using GTA.Native;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Convoys
{
	/// <summary>
	/// The convoy vehicle, its driver and cargo on their way to the destination, and the escorts guarding them.
	/// </summary>
	class Convoy
	{
		public Vehicle MainVehicle;
		public Ped Driver;
		public Entity CargoEntity;
		public int RLGroup;
		public List<Vector3> Destination = new List<Vector3>();
		public int DSNormal = 786603;
		public ConvoyState State = ConvoyState.DrivingToDestination;
		public bool BeingAttacked = false;
		public List<Escort> Escorts = new List<Escort>();

		/// <summary>
		/// Spawns the convoy of the mission's Convoy element and one escort per Escort element.
		/// </summary>
		public Convoy(XmlElement mission)
		{
			XmlElement n = mission.SelectSingleNode("Convoy") as XmlElement;
			XmlElement Spawn = n.SelectSingleNode("Spawn") as XmlElement;
			foreach (XmlElement d in n.SelectNodes("Destination")) Destination.Add(ReadPosition(d));
			RLGroup = World.AddRelationshipGroup("CONVOY");

			MainVehicle = World.CreateVehicle(n.SelectSingleNode("Vehicle").InnerText, ReadPosition(Spawn), float.Parse(Spawn.GetAttribute("Heading"), CultureInfo.InvariantCulture));
			Driver = World.CreatePed(n.SelectSingleNode("Driver").InnerText, MainVehicle.Position);
			Driver.RelationshipGroup = RLGroup;
			Driver.SetIntoVehicle(MainVehicle, VehicleSeat.Driver);
			CargoEntity = MainVehicle;
			if (n.SelectSingleNode("Cargo") != null)
			{
				// The trailer stands right behind the main vehicle, hitched to it.
				Model Trailer = n.SelectSingleNode("Cargo").InnerText;
				Vector3 TrailerPos = MainVehicle.Position - MainVehicle.ForwardVector * ((MainVehicle.Model.GetDimensions().Y + Trailer.GetDimensions().Y) / 2);
				CargoEntity = World.CreateVehicle(Trailer, TrailerPos, MainVehicle.Heading);
				Function.Call(Hash.ATTACH_VEHICLE_TO_TRAILER, MainVehicle, CargoEntity, 1.0f);
			}

			foreach (XmlElement e in mission.SelectNodes("Escort"))
			{
				EscortState s = EscortState.Escorting;
				if (e.HasAttribute("State")) s = (EscortState)Enum.Parse(typeof(EscortState), e.GetAttribute("State"));
				Escorts.Add(new Escort(e, this, e.HasAttribute("X") ? ReadPosition(e) : Vector3.Zero, s));
			}
		}

		static Vector3 ReadPosition(XmlElement e)
		{
			return new Vector3(float.Parse(e.GetAttribute("X"), CultureInfo.InvariantCulture), float.Parse(e.GetAttribute("Y"), CultureInfo.InvariantCulture), float.Parse(e.GetAttribute("Z"), CultureInfo.InvariantCulture));
		}

		public void ProcessTick()
		{
			foreach (Escort e in Escorts.ToArray())
			{
				// A dropped escort is released before anything reads its crew.
				if (e.DeleteMe)
				{
					e.Clear(false);
					Escorts.Remove(e);
					continue;
				}
				e.ProcessTick();
				e.ProcessBehavior();
			}

			// A driver out of the main vehicle, such as an escort who took over, gets to its wheel first.
			if (Driver.IsAlive)
			{
				if (!Driver.IsInVehicle(MainVehicle))
				{
					Driver.Task.EnterVehicle(MainVehicle, VehicleSeat.Driver, 10000, 2.0f);
				}
				else if (Driver.TaskSequenceProgress == -1)
				{
					Vector3 d = Destination[0];
					TaskSequence sequence = new TaskSequence();
					Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE, 0, MainVehicle, d.X, d.Y, d.Z, 20.0f, DSNormal, 20.0f);
					sequence.Close();
					Driver.Task.PerformSequence(sequence);
					sequence.Dispose();
				}
			}

			// Once attacked the convoy fights, unless its engine is dead and the escape has failed.
			if (BeingAttacked) State = MainVehicle.EngineHealth > 0 ? ConvoyState.Combat : ConvoyState.Fleeing;
		}

		/// <summary>
		/// Clears every escort. When hard is set, the convoy's own entities are deleted, else released.
		/// </summary>
		public void Clear(bool hard)
		{
			foreach (Escort e in Escorts) e.Clear(hard);
			foreach (Entity e in new Entity[] { MainVehicle, Driver, CargoEntity })
			{
				if (!Main.CanWeUse(e)) continue;
				if (hard) e.Delete(); else e.MarkAsNoLongerNeeded();
			}
		}
	}
}
