/*
 * Creates one escort vehicle and its armed crew for a Convoy from an XML element, then drives
 * their behaviour each frame. The constructor picks a vehicle model from Vehicle children, then
 * FallbackVehicle children, then "dubsta". It seats the crew and spawns the vehicle beside, ahead
 * of or behind the convoy's main vehicle, unless an explicit spawn point is given. ProcessTick
 * flashes the vehicle blip and raises the convoy's BeingAttacked flag, while ProcessBehavior
 * handles stuck recovery, crew losses, speed matching and the Escorting, Combat and SecuringArea
 * states. DeleteMe is set when the crew is gone, the escort is lost, or Clear runs.
 */
using GTA;
using GTA.Math;
using GTA.Native;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Convoys
{
	/// <summary>
	/// Team escorting the convoy
	/// </summary>
	class Escort
	{
		/// <summary>
		/// Static, so it is shared by every Escort: once one escort finds no usable Vehicle model,
		/// later escorts also show the missing-mod warning, even when their own models load.
		/// </summary>
		public static bool LackingModelsWarning = false;
		public static string LackingModelsMod;
		/// <summary>
		/// Overwritten from the Side attribute in the constructor; only "front", "back", "left" and
		/// "right" change SideEnum, and any other value leaves it at Behind.
		/// </summary>
		public string SideString = "back";
		public bool DriveBy = true;
		public bool CalledForReinforcements = false;
		Convoy ConvoyEscorted;
		public Vehicle veh;
		int Side = -1;
		/// <summary>
		/// Blip sprite for the vehicle, replaced by the BlipID attribute of the chosen Model node.
		/// </summary>
		public int EscortBlipID = 310;
		public string EscortIconText = "BLIP_DEATHMATCH";
		public EscortState State = EscortState.Escorting;
		public EscortSide SideEnum = EscortSide.Behind;
		/// <summary>
		/// Rises by one on each stuck ProcessBehavior call and falls by one on each free call, so
		/// short moments of movement don't reset it.
		/// </summary>
		int StuckCounter = 0;
		/// <summary>
		/// Base speed for an Ahead escort; ProcessBehavior uses it whole or halved depending on
		/// road flags and distance to the convoy.
		/// </summary>
		float TargetSpeed = 25.0f;
		bool BeingAttacked = false;
		/// <summary>
		/// Game time after which the blip colour is next updated, which limits that work to once
		/// per 1000 ms.
		/// </summary>
		int GameTimeRef = 0;
		public List<Ped> Team = new List<Ped>();

		/// <summary>
		/// Set when the crew is empty, the escort is lost in combat, or Clear runs.
		/// </summary>
		public bool DeleteMe = false;




		/// <summary>
		/// n is the escort's XML element, c the convoy it guards, spawn an explicit position or
		/// Vector3.Zero to place it relative to the convoy, and s the starting state.
		/// </summary>
		public Escort(XmlElement n, Convoy c, Vector3 spawn, EscortState s)
		{

			// 158 is used as a "no colour given" marker: only values that differ from it are
			// applied to the vehicle after spawning.
			VehicleColor VehColor = (VehicleColor)158;
			VehicleColor VehColorSec = (VehicleColor)158;
			VehicleColor VehColorPearl = (VehicleColor)158;
			int Livery = -1;

			State = s;
			ConvoyEscorted = c;
			// Starts as a null model, so IsValid stays false unless a Vehicle node supplies a
			// name, which triggers the dubsta fallback.
			Model VehicleModel = (string)null;


			XmlElement VehicleNode = null;
			XmlElement VehicleModelElement = null;
			if (n.SelectSingleNode("Vehicle") != null)
			{

				List<XmlElement> PossibleVehicles = new List<XmlElement>();
				foreach (XmlElement tempnode in n.SelectNodes("Vehicle"))
				{
					// When several Vehicle nodes carry ModName, the last one read wins.
					if (tempnode.HasAttribute("ModName")) LackingModelsMod = tempnode.GetAttribute("ModName");
					if (tempnode.SelectSingleNode("Model") != null)
					{
						Model temp = tempnode.SelectSingleNode("Model").InnerText;
						// Only names the game knows as vehicle models become candidates, so add-on
						// models that aren't installed are skipped here.
						if (temp.IsVehicle) PossibleVehicles.Add(tempnode);
					}

				}


				// With no installed Vehicle model, the warning flag is raised and FallbackVehicle
				// nodes are tried with the same filter.
				if (PossibleVehicles.Count == 0)
				{
					LackingModelsWarning = true;

					foreach (XmlElement tempnode in n.SelectNodes("FallbackVehicle"))
					{
						if (tempnode.SelectSingleNode("Model") != null)
						{
							Model temp = tempnode.SelectSingleNode("Model").InnerText;
							if (temp.IsVehicle) PossibleVehicles.Add(tempnode);
						}

					}
				}

				if (PossibleVehicles.Count > 0)
				{
					VehicleModelElement = PossibleVehicles[Main.RandomInt(0, PossibleVehicles.Count - 1)];

					if (VehicleModelElement.SelectSingleNode("Model") != null)
					{
						VehicleModel = VehicleModelElement.SelectSingleNode("Model").InnerText;
					}
					VehicleNode = VehicleModelElement;
					VehicleModelElement = VehicleModelElement.SelectSingleNode("Model") as XmlElement;
					// int.Parse throws on a non-numeric attribute, which aborts the whole
					// constructor before any entity is created.
					if (VehicleModelElement.HasAttribute("Color")) VehColor = (VehicleColor)int.Parse(VehicleModelElement.GetAttribute("Color"));
					if (VehicleModelElement.HasAttribute("SColor")) VehColorSec = (VehicleColor)int.Parse(VehicleModelElement.GetAttribute("SColor"));
					if (VehicleModelElement.HasAttribute("Pearlcolor")) VehColorPearl = (VehicleColor)int.Parse(VehicleModelElement.GetAttribute("Pearlcolor"));
					if (VehicleModelElement.HasAttribute("Livery")) Livery = int.Parse(VehicleModelElement.GetAttribute("Livery"));
					if (VehicleModelElement.HasAttribute("BlipID")) EscortBlipID = int.Parse(VehicleModelElement.GetAttribute("BlipID"));
					if (VehicleModelElement.HasAttribute("TextIconID")) EscortIconText = VehicleModelElement.GetAttribute("TextIconID");
					// VehicleNode stays on the Vehicle element, where the Mod children and
					// BulletProofTires are read below.
				}
			}
			// A missing attribute keeps DriveBy true, but a value that fails to parse makes
			// TryParse write false, turning drive-by off.
			if (n.HasAttribute("DriveBy")) bool.TryParse(n.GetAttribute("DriveBy"), out DriveBy);


			if (!VehicleModel.IsValid)
			{
				VehicleModel = "dubsta";

			}
			// The leading "//" searches the whole XML document from its root, not just this
			// escort's element.
			if (LackingModelsWarning && n.SelectSingleNode("//ModUsed") != null)
			{
				LackingModelsMod = n.SelectSingleNode("//ModUsed").InnerText;
				Main.AddSubtitleText("~r~Warning:~w~ This mission makes use of the Add-On mod ~b~" + LackingModelsMod + ",~w~ which your game lacks. It will use Dubstas instead, until you get it.");
			}


			int AmountofPedSeats = 1;
			// The escort element needs at least one Weapon child; SelectSingleNode returns null
			// without one, and reading InnerText then throws.
			string WeaponRoll = n.SelectSingleNode("Weapon").InnerText;
			Model PedModel = "player_zero";

			if (n.SelectSingleNode("Ped") != null)
			{
				// The crew model is taken from the first Ped node; the random pick among valid Ped
				// nodes below only supplies the crew count from its Number attribute.
				PedModel = n.SelectSingleNode("Ped").InnerText;
				List<XmlElement> PossiblePeds = new List<XmlElement>();

				foreach (XmlElement tempnode in n.SelectNodes("Ped"))
				{
					if (((Model)tempnode.InnerText).IsPed) PossiblePeds.Add(tempnode);
				}
				if (PossiblePeds.Count > 0)
				{
					VehicleModelElement = PossiblePeds[Main.RandomInt(0, PossiblePeds.Count - 1)];

					// A Number that fails to parse sets the count to 0, so no crew is created.
					if (VehicleModelElement.HasAttribute("Number")) int.TryParse(VehicleModelElement.GetAttribute("Number"), out AmountofPedSeats);
				}
			}
			if (!PedModel.IsValid)
			{
				PedModel = "player_zero";

			}
			if (n != null)
			{
				SideString = n.GetAttribute("Side");
			}

			Vector3 SpawnPos = ConvoyEscorted.MainVehicle.Position.Around(10);
			if (SideString == "front") SideEnum = EscortSide.Ahead;
			if (SideString == "back") SideEnum = EscortSide.Behind;
			if (SideString == "left") SideEnum = EscortSide.Left;
			if (SideString == "right") SideEnum = EscortSide.Right;
			if (spawn == Vector3.Zero)
			{
				// Ahead places the escort one unit past the main vehicle's length: for a length of
				// 6, it spawns 7 units forward of the main vehicle's position.
				if (SideEnum == EscortSide.Ahead) SpawnPos = ConvoyEscorted.MainVehicle.Position + ConvoyEscorted.MainVehicle.ForwardVector * (ConvoyEscorted.MainVehicle.Model.GetDimensions().Y + 1);
				if (SideEnum == EscortSide.Behind)
				{
					SpawnPos = ConvoyEscorted.MainVehicle.Position + ConvoyEscorted.MainVehicle.ForwardVector * -(ConvoyEscorted.MainVehicle.Model.GetDimensions().Y + 1);
					// When the cargo is a separate entity, such as a trailer, the spawn point is
					// pushed back by the cargo's length plus one as well, so the escort starts
					// behind it.
					if (ConvoyEscorted.CargoEntity != ConvoyEscorted.MainVehicle) SpawnPos += ConvoyEscorted.MainVehicle.ForwardVector * -(ConvoyEscorted.CargoEntity.Model.GetDimensions().Y + 1);
				}
				// Sideways spawns are offset by the main vehicle's full width along its right
				// vector.
				if (SideEnum == EscortSide.Right) SpawnPos = ConvoyEscorted.MainVehicle.Position + ConvoyEscorted.MainVehicle.RightVector * (ConvoyEscorted.MainVehicle.Model.GetDimensions().X);
				if (SideEnum == EscortSide.Left) SpawnPos = ConvoyEscorted.MainVehicle.Position + ConvoyEscorted.MainVehicle.RightVector * -(ConvoyEscorted.MainVehicle.Model.GetDimensions().X);
			}
			else
			{
				SpawnPos = spawn;
			}
			veh = World.CreateVehicle(VehicleModel, SpawnPos, ConvoyEscorted.MainVehicle.Heading);
			// The crew is capped at the driver plus the passenger seats: Number 6 in a vehicle
			// with 3 passenger seats gives 4 crew.
			if (veh.PassengerSeats + 1 < AmountofPedSeats) AmountofPedSeats = veh.PassengerSeats + 1;
			
			// An Ahead escort starts at speed 10 so it is already moving off in front of the
			// convoy.
			if (SideEnum == EscortSide.Ahead) veh.Speed = 10.0f;
			for (var i = 0; i < AmountofPedSeats; i++)
			{

				Ped p = World.CreatePed(PedModel, veh.Position.Around(5));

				// Sharing the convoy's relationship group makes the crew treat the convoy's peds
				// as their own side.
				p.RelationshipGroup = ConvoyEscorted.RLGroup;

				p.AlwaysKeepTask = true;
				foreach (XmlElement WeaponNode in n.SelectNodes("Weapon"))
				{
					// Each Weapon node is given by hashing its text as a weapon name, so every
					// crew member carries every listed weapon.
					p.Weapons.Give((WeaponHash)Game.GenerateHash(WeaponNode.InnerText), -1, true, true);
				}
				Team.Add(p);
				if (!DriveBy) Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 2, false);
				Main.SetDecorBool("CSIgnore", p, true);
				// A SecuringArea crew stands guard on foot instead of being seated; otherwise the
				// first ped drives and the rest take any free seat.
				if (State == EscortState.SecuringArea) Function.Call(Hash.TASK_START_SCENARIO_IN_PLACE, p, "WORLD_HUMAN_GUARD_STAND", 0, true);
				else if (i == 0) p.SetIntoVehicle(veh, VehicleSeat.Driver); else p.SetIntoVehicle(veh, VehicleSeat.Any);
				p.AddBlip();

				p.CurrentBlip.Color = BlipColor.White;
				p.CurrentBlip.Scale = 0.7f;
				p.CurrentBlip.IsShortRange = true;

				//PED PATH FLAGS
				Function.Call(Hash.SET_PED_PATH_PREFER_TO_AVOID_WATER, p, true);
				Function.Call(Hash.SET_PED_PATH_CAN_USE_CLIMBOVERS, p, 50.0f);
				Function.Call(Hash.SET_PED_PATH_MAY_DROP_FROM_HEIGHT, p, -45.0f);
				Function.Call(Hash.SET_PED_PATH_CAN_DROP_FROM_HEIGHT, p, 45.0f);
				// Crew using these armoured models gets prop slot 0 set.
				if (p.Model == "S_M_M_ARMOURED_03" || p.Model == "S_M_M_ARMOURED_02" || p.Model == "S_M_M_ARMOURED_01")
				{
					Function.Call(Hash.SET_PED_PROP_INDEX, p, 0, 1, 0, 0);
				}
				if (Main.HardcoreMode)
				{
					p.CurrentBlip.Alpha = 0;
				}



			}
			Function.Call(Hash.SET_VEHICLE_DOORS_LOCKED, veh, true);

			if (Livery != -1) veh.Livery = Livery;
			if (VehColor != (VehicleColor)158) veh.PrimaryColor = VehColor;
			if (VehColorSec != (VehicleColor)158) veh.SecondaryColor = VehColorSec;
			if (VehColorPearl != (VehicleColor)158) veh.PearlescentColor = VehColorPearl;
			veh.AddBlip();
			veh.CurrentBlip.Color = BlipColor.Red;
			veh.CurrentBlip.Sprite = (BlipSprite)EscortBlipID;
			veh.CurrentBlip.Alpha = 255;
			veh.CurrentBlip.IsShortRange = true;
			if (VehicleNode != null)
			{
				foreach (XmlElement ModNode in VehicleNode.SelectNodes("Mod"))
				{
					Function.Call(Hash.SET_VEHICLE_MOD, veh, int.Parse(ModNode.GetAttribute("ID")), int.Parse(ModNode.InnerText));
				}
				if (VehicleNode.HasAttribute("BulletProofTires") && VehicleNode.GetAttribute("BulletProofTires") == "true") veh.CanTiresBurst = false;
			}


			if (Main.HardcoreMode)
			{
				veh.CurrentBlip.Alpha = 0;
			}

			// Helicopters are lifted 100 units after spawning so they start in the air.
			if (veh.Model.IsHelicopter) veh.Position += new Vector3(0, 0, 100f);


			// A Combat escort is sent straight toward the main vehicle; this needs a seated
			// driver, which only a non-zero crew count provides.
			if (s == EscortState.Combat)
			{
				veh.Driver.Task.DriveTo(ConvoyEscorted.MainVehicle, ConvoyEscorted.MainVehicle.Position, 30.0f, 200.0f, 262204);
			}
		}

		/// <summary>
		/// Intended to run every frame; the blip work is throttled, but the attack check runs on
		/// each call and reads Team[0], so Team must not be empty.
		/// </summary>
		public void ProcessTick()
		{

			if (GameTimeRef < Game.GameTime)
			{
				GameTimeRef = Game.GameTime + 1000;
				if (veh.CurrentBlip != null && veh.CurrentBlip.Exists())
				{

					// While Escorting, the vehicle blip alternates red and white each second so it
					// flashes; in other states it stays red while crew remain and turns white once
					// the crew is empty.
					if (State == EscortState.Escorting)
					{
						if (veh.CurrentBlip.Color == BlipColor.Red)
						{
							veh.CurrentBlip.Color = BlipColor.White;
						}
						else
						{
							veh.CurrentBlip.Color = BlipColor.Red;
						}
					}
					else
					{
						if (Team.Count > 0)
						{
							if (veh.CurrentBlip.Color != BlipColor.Red) veh.CurrentBlip.Color = BlipColor.Red;
						}
						else if (veh.CurrentBlip.Color != BlipColor.White) veh.CurrentBlip.Color = BlipColor.White;

					}
				}
			}









			if (!BeingAttacked)
			{
				// The convoy is flagged as attacked when a bullet is within 50 units of this
				// vehicle, the first crew member fights the player, the player's vehicle touches
				// this one, or the first crew member is dead; by && and || precedence, the touch
				// test and the death test are separate alternatives.
				if (Function.Call<bool>(Hash.IS_BULLET_IN_AREA, veh.Position.X, veh.Position.Y, veh.Position.Z, 50.0f, true) ||
				Team[0].IsInCombatAgainst(Game.Player.Character) ||
				(Main.CanWeUse(Game.Player.Character.CurrentVehicle) && Game.Player.Character.CurrentVehicle.IsTouching(veh) || Team[0].IsDead)) ConvoyEscorted.BeingAttacked = true;
			}
		}

		/// <summary>
		/// Updates movement and crew for one step; the stuck logic, the crew loop and the state
		/// switch run in that order on every call until the crew is empty.
		/// </summary>
		public void ProcessBehavior()
		{
			bool IsStuck = false;
			if (Main.CanWeUse(veh.Driver))
			{
				// Stuck means slower than 10, having collided, running a task sequence (progress
				// other than -1), and not waiting at traffic lights; without a usable driver the
				// vehicle never counts as stuck.
				IsStuck = veh.Velocity.Length() < 10.0f && veh.HasCollidedWithAnything && veh.Driver.TaskSequenceProgress != -1 && !veh.IsStoppedAtTrafficLights;
			}
			if (IsStuck)
			{
				// Example: 8 stuck calls, then 1 free call, then 4 stuck calls give 8, 7, then 11,
				// which passes the limit of 10.
				StuckCounter++;
			}
			else
			{
				if (StuckCounter > 0) StuckCounter--;
			}
			// After more than 10 stuck calls, the vehicle reverses to a point 50 units behind it
			// when within 150 of the player. Otherwise it is moved to the nearest street.
			if (StuckCounter > 10)
			{
				if (veh.IsInRangeOf(Game.Player.Character.Position, 150))
				{
					Vector3 ReversePos = veh.Position - (veh.ForwardVector * 50.0f);
					TaskSequence Driving = new TaskSequence();
					// Tasks issued for ped handle 0 while a TaskSequence is open are recorded into
					// that sequence, which is then run by the driver.
					Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE, 0, veh, ReversePos.X, ReversePos.Y, ReversePos.Z, 8.0f, 1024 | 16777216, 30.0f);
					Driving.Close();
					veh.Driver.Task.PerformSequence(Driving);
					Driving.Dispose();
				}
				else
				{
					// Far from the player, the vehicle is moved to the nearest street point and
					// given speed 10 instead of driving out.
					veh.Position = World.GetNextPositionOnStreet(veh.Position);
					veh.Speed = 10;
				}

				StuckCounter = 0;
			}
			foreach (Ped p in Team)
			{
				// A dead crew member loses its blip and persistence and leaves Team.
				if (p.IsDead)
				{
					if (p.CurrentBlip != null && p.CurrentBlip.Exists())
					{
						p.CurrentBlip.Remove();
					}
					Team.Remove(p);
					p.IsPersistent = false;

					// Leaving the loop right after Team.Remove is required, because the list
					// enumerator throws once its list changes; at most one crew change happens per
					// call.
					break;
				}
				else if (ConvoyEscorted.Driver.IsDead && Function.Call<float>(Hash.GET_ENTITY_UPRIGHT_VALUE, ConvoyEscorted.MainVehicle) > 0.4 && ConvoyEscorted.MainVehicle.EngineHealth > 0.0f && p.IsInCover(true) && (p.Position.DistanceTo(ConvoyEscorted.CargoEntity.Position) < Game.Player.Character.Position.DistanceTo(ConvoyEscorted.CargoEntity.Position)))
				{
					// A crew member takes over as convoy driver only when that driver is dead, the
					// main vehicle is upright (value above 0.4) with a working engine, and this
					// ped is in cover and nearer the cargo than the player is.
					ConvoyEscorted.Driver.IsPersistent = false; Team.Remove(p);
					if (p.CurrentBlip != null && p.CurrentBlip.Exists())
					{
						p.CurrentBlip.Remove();
					}
					ConvoyEscorted.Driver = p; Main.AddQueuedHelpText("Someone from the escort team has now the role of the driver."); break;

				}
				
				// Crew left on foot are placed straight back in the vehicle once it moves faster
				// than 10 and both they and the vehicle are more than 100 from the player.
				if (p.IsOnFoot && veh.Speed > 10.0f && !p.IsInRangeOf(Game.Player.Character.Position, 100) && !veh.IsInRangeOf(Game.Player.Character.Position, 100))
				{
					p.SetIntoVehicle(veh, VehicleSeat.Any);
				}

				if (p.CurrentBlip != null && p.CurrentBlip.Exists())
				{
					// Crew blips show only while a ped is on foot; seated crew are hidden so the
					// vehicle blip stands for them, and Hardcore mode hides them all.
					if (Main.HardcoreMode)
					{
						p.CurrentBlip.Alpha = 0;
					}
					else
					{
						if (p.CurrentBlip.Sprite != BlipSprite.Standard) p.CurrentBlip.Sprite = BlipSprite.Standard;
						if (p.IsOnFoot)
						{
							if (p.CurrentBlip.Alpha != 255) p.CurrentBlip.Alpha = 255;
						}
						else if (p.CurrentBlip.Alpha != 0) p.CurrentBlip.Alpha = 0;
						if (p.CurrentBlip.Color != BlipColor.Red) p.CurrentBlip.Color = BlipColor.Red;
					}
				}
				else if (p.CurrentBlip == null)
				{
					// A crew member whose blip has been dropped gets a new one.
					p.AddBlip();
				}
				p.CurrentBlip.Scale = 0.7f;
			}

			// Returning here keeps the code below from reading Team[0] on an empty list.
			if (Team.Count == 0 && !DeleteMe)
			{
				DeleteMe = true;
				return;
			}

			// Outside Escorting, the driver's speed limit is raised to 200 so it can chase freely.
			if (State != EscortState.Escorting)
			{
				if (Main.CanWeUse(veh.Driver))
				{
					veh.Driver.DrivingSpeed = 200;
				}
			}
			else if (SideEnum != EscortSide.Ahead)
			{
				if (Main.CanWeUse(veh.Driver))
				{
					if (veh.IsInRangeOf(ConvoyEscorted.MainVehicle.Position, 50))
					{

						// Behind and side escorts stay close to the convoy: at a convoy speed of
						// 15 they use 20 within 50 units and 35 farther away, and 5 within 20
						// units of the first destination.
						veh.Driver.DrivingSpeed = ConvoyEscorted.MainVehicle.Speed + 5;
					}
					else
					{
						veh.Driver.DrivingSpeed = ConvoyEscorted.MainVehicle.Speed + 20;
					}
					if (veh.IsInRangeOf(ConvoyEscorted.Destination[0], 20))
					{
						veh.Driver.DrivingSpeed = 5;
					}
				}
			}
			else if (Main.CanWeUse(veh.Driver))
			{
				// An Ahead escort waits for the convoy: at TargetSpeed 25 it uses 25 within 50
				// units on roads whose flags contain 64, 12.5 on other roads or between 50 and 80
				// units, and 0 beyond 80.
				if (veh.IsInRangeOf(ConvoyEscorted.MainVehicle.Position, 50))
				{
					if (Main.RoadFlagsActiveHere(veh.Position).Contains(64))
					{
						veh.Driver.DrivingSpeed = TargetSpeed;
					}
					else
					{
						veh.Driver.DrivingSpeed = TargetSpeed * 0.5f;
					}
				}
				else if (veh.IsInRangeOf(ConvoyEscorted.MainVehicle.Position, 80))
				{
					veh.Driver.DrivingSpeed = TargetSpeed * 0.5f;
				}
				else
				{
					veh.Driver.DrivingSpeed = 0;
				}

				// The speed vector is relative to the vehicle, so a Y below -10 means reversing
				// faster than 10, and the speed is then capped at 6.
				if (Function.Call<Vector3>(Hash.GET_ENTITY_SPEED_VECTOR, veh, true).Y < -10) veh.Driver.DrivingSpeed = 6;
			}
			switch (State)
			{
				case EscortState.Escorting:

					// When the convoy flees, the escort switches to Combat, and an Ahead escort is
					// treated as Behind from then on.
					if (ConvoyEscorted.State == ConvoyState.Fleeing)
					{
						State = EscortState.Combat;
						if (SideEnum == EscortSide.Ahead) SideEnum = EscortSide.Behind;
					}
					else if (!Main.CanWeUse(veh.Driver))
					{
						// Without a usable driver, the first crew member is sent back to the
						// driver seat with a 7000 ms limit.
						if (Team[0].IsOnFoot)
						{
							Team[0].Task.EnterVehicle(veh, VehicleSeat.Driver, 7000, 2.0f);

						}
					}
					else
					{
						bool AllInVeh = true;
						foreach (Ped p in Team)
						{
							if (!p.IsInVehicle(veh))
							{
								AllInVeh = false;
								if (p.IsOnFoot)
								{
									p.Task.EnterVehicle(veh, VehicleSeat.Any, 6000, 2.0f);
								}
							}
						}

						// The follow sequence is given only when all crew are aboard and the
						// driver has no sequence running, so it isn't restarted on every call.
						if (AllInVeh && veh.Driver.TaskSequenceProgress == -1)
						{
							TaskSequence sequence = new TaskSequence();
							if (veh.Model.IsHelicopter)
							{
								Function.Call(Hash.TASK_VEHICLE_HELI_PROTECT, 0, veh, ConvoyEscorted.Driver, 20.0f, 32, 50.0f, 35, 1);
							}
							else
							{
								// An Ahead escort drives to the street point nearest the convoy's
								// first destination with the convoy's own driving style, and only
								// while the convoy driver is usable.
								int EscDrivingStyle = 12;
								if (SideEnum == EscortSide.Ahead)
								{

									EscDrivingStyle = 13;
									Vector3 StreetDestinationPos = World.GetNextPositionOnStreet(ConvoyEscorted.Destination[0]);
									if (Main.CanWeUse(ConvoyEscorted.Driver))
									{
										Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE, 0, veh, StreetDestinationPos.X, StreetDestinationPos.Y, StreetDestinationPos.Z, 8.0f, ConvoyEscorted.DSNormal, 20.0f);
									}

								}
								else if (SideEnum == EscortSide.Left || SideEnum == EscortSide.Right)
								{
									if (SideEnum == EscortSide.Left)
									{
										EscDrivingStyle = 1;
									}
									else
									{
										EscDrivingStyle = 2;
									}
									// Side escorts use the escort task on the convoy driver with
									// mode 1 for Left and 2 for Right.
									Function.Call(Hash.TASK_VEHICLE_ESCORT, 0, veh, ConvoyEscorted.Driver, EscDrivingStyle, 20.0f, 60, 1.5f, 5.0f, 10.0f);
								}
								else//BEHIND
								{
									Function.Call(Hash.TASK_VEHICLE_MISSION_PED_TARGET, 0, veh, ConvoyEscorted.Driver, EscDrivingStyle, 20.0f, 63, 0.0f, 0.0f, true);
								}
								if (SideEnum == EscortSide.Left) EscDrivingStyle = 10;
								if (SideEnum == EscortSide.Right) EscDrivingStyle = 11;
							}
							sequence.Close();
							veh.Driver.Task.PerformSequence(sequence);
							sequence.Dispose();
							// Clearing BlockPermanentEvents lets the driver react to world events
							// such as gunfire while it runs the sequence.
							veh.Driver.BlockPermanentEvents = false;

						}
					}


					break;
				case EscortState.Combat:

					if (!veh.IsInRangeOf(Game.Player.Character.Position, 600) && !veh.IsInRangeOf(ConvoyEscorted.CargoEntity.Position, 600))
					{

						// An escort more than 600 from both the player and the cargo is dropped
						// only if the convoy driver is also more than 100 from the cargo.
						if (!ConvoyEscorted.Driver.IsInRangeOf(ConvoyEscorted.CargoEntity.Position, 100))
						{
							DeleteMe = true; Main.AddQueuedHelpText("You have lost one of the enemy Escorts.");

						}

					}
					else
					{
						// The driving style is changed only while the vehicle is on all wheels,
						// has a usable driver and moves faster than 4.
						if (veh.IsOnAllWheels && Main.CanWeUse(veh.Driver) && veh.Speed > 4)
						{
							Vector3 OwnPos = veh.Position;
							Vector3 TargetPos = Game.Player.Character.Position;
							if (veh.IsInRangeOf(Game.Player.Character.Position, 250))
							{
								float DistanceToTarget = Function.Call<float>(Hash.GET_DISTANCE_BETWEEN_COORDS, OwnPos.X, OwnPos.Y, OwnPos.Z, TargetPos.X, TargetPos.Y, TargetPos.Z);


								if (veh.Position.DistanceTo(TargetPos) < DistanceToTarget / 2f)
								{
									veh.Driver.DrivingStyle = (DrivingStyle)4194844;
								}
								else
								{
									veh.Driver.DrivingStyle = (DrivingStyle)262684;
								}
							}
							else
							{
								veh.Driver.DrivingStyle = (DrivingStyle)262684;
							}
						}
						if (veh.Model.IsHelicopter)
						{
							// A distant helicopter whose driver is in combat, has engine health
							// over 200 and has no sequence is sent back to guard the cargo within
							// a 200 radius.
							if (!veh.IsInRangeOf(Game.Player.Character.Position, 500) && Main.CanWeUse(veh.Driver) && veh.Driver.IsInCombat && veh.EngineHealth > 200 && veh.Driver.TaskSequenceProgress == -1)
							{
								TaskSequence sequence = new TaskSequence();
								Function.Call(Hash.TASK_VEHICLE_HELI_PROTECT, 0, veh, ConvoyEscorted.CargoEntity, 200.0f, 32, 50.0f, 35, 1);
								sequence.Close();
								veh.Driver.Task.PerformSequence(sequence);
								sequence.Dispose();
								veh.Driver.BlockPermanentEvents = false;
							}
						}
						else
						{
							List<Entity> AllyPeople = new List<Entity>();

							foreach (Ped p in Team)
							{
								AllyPeople.Add(p);
							}



							// An escort that is off screen, more than 300 from the player, and has
							// no crew within 100 of the player is moved onto a road and sent to
							// rejoin, so it catches up unseen.
							if (!veh.IsOnScreen && !veh.IsInRangeOf(Game.Player.Character.Position, 300) && !Main.AreEntitiesNearTarget(Game.Player.Character, AllyPeople, 100))
							{
								Ped ChosenOne = null;
								// A living driver is kept; a dead driver is deleted and nobody is
								// chosen this call, while a vehicle with no driver takes the first
								// living crew member.
								if (Main.CanWeUse(veh.Driver))
								{
									if (veh.Driver.IsAlive)
									{
										ChosenOne = veh.Driver;
									}
									else
									{
										veh.Driver.Delete();
									}
								}
								else
								{
									foreach (Ped p in Team)
									{
										if (p.IsAlive)
										{
											ChosenOne = p;
											break;
										}
									}
								}




								if (Main.CanWeUse(ChosenOne) && ChosenOne.TaskSequenceProgress == -1)
								{
									TaskSequence sequence = new TaskSequence();
									// The sequence starts by entering the vehicle, so it works
									// whether the chosen ped is on foot or seated.
									Function.Call(Hash.TASK_ENTER_VEHICLE, 0, veh, 5000, -1, 2.0f, 16, 0);

									// The target is the main vehicle's driver, or else its
									// position, when the cargo is within 20 of it; otherwise it is
									// the driver or position of a cargo vehicle, or the position
									// of any other cargo.
									if (ConvoyEscorted.CargoEntity.IsInRangeOf(ConvoyEscorted.MainVehicle.Position, 20))
									{
										if (Main.CanWeUse(ConvoyEscorted.MainVehicle.Driver))
										{
											Function.Call(Hash.TASK_VEHICLE_MISSION_PED_TARGET, 0, veh, ConvoyEscorted.MainVehicle.Driver, 13, 200.0f, 63, 1.0f, 1.0f, false);
										}
										else
										{
											Vector3 p = ConvoyEscorted.MainVehicle.Position;
											Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, 0, veh, p.X, p.Y, p.Z, 15.0f, 1, veh.Model, 262172, 10.0f, 1.0f);
										}
									}
									else if (ConvoyEscorted.CargoEntity.Model.IsVehicle)
									{
										if (Main.CanWeUse((ConvoyEscorted.CargoEntity as Vehicle).Driver))
										{
											Function.Call(Hash.TASK_VEHICLE_MISSION_PED_TARGET, 0, veh, (ConvoyEscorted.CargoEntity as Vehicle).Driver, 13, 200.0f, 63, 1.0f, 1.0f, false);
										}
										else
										{

											Vector3 p = ConvoyEscorted.CargoEntity.Position;
											Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, 0, veh, p.X, p.Y, p.Z, 15.0f, 1, veh.Model, 262172, 10.0f, 1.0f);
										}
									}
									else
									{

										Vector3 p = ConvoyEscorted.CargoEntity.Position;
										Function.Call(Hash.TASK_VEHICLE_DRIVE_TO_COORD, 0, veh, p.X, p.Y, p.Z, 15.0f, 1, veh.Model, 262172, 10.0f, 1.0f);
									}
									sequence.Close();
									ChosenOne.Task.PerformSequence(sequence);
									sequence.Dispose();
									ChosenOne.BlockPermanentEvents = false;

									// The vehicle is moved to the point Main.GenerateSpawnPos
									// returns for road nodes and given speed 10 after the sequence
									// is issued.
									veh.Position = Main.GenerateSpawnPos(veh.Position, Main.Nodetype.Road, false);
									veh.Speed = 10.0f;
									// The rest of the living crew are placed straight into the
									// moved vehicle.
									foreach (Ped p in Team)
									{
										if (p != ChosenOne && p.IsAlive)
										{
											p.SetIntoVehicle(veh, VehicleSeat.Any);
										}
									}
								}
							}
						}
					}



					break;


				case EscortState.SecuringArea:

					foreach (Ped p in Team)
					{
						Function.Call(Hash.SET_PED_COMBAT_ATTRIBUTES, p, 1, true);
						// A crew member still in a vehicle is moved 5 units to a nearby point, and
						// the loop stops for this call.
						if (p.IsOnFoot == false)
						{

							p.Position = p.Position.Around(5);

							break;
						}
						else if (p.IsInCombat)
						{
							// One guard in combat switches the whole escort to Combat.
							State = EscortState.Combat;
							break;
						}
						else if (p.TaskSequenceProgress == -1)
						{
							// An idle guard is given a sequence to face the player.
							TaskSequence sequence = new TaskSequence();
							Function.Call(Hash.TASK_TURN_PED_TO_FACE_ENTITY, 0, Game.Player.Character, -1);
							sequence.Close();
							p.Task.PerformSequence(sequence);
							sequence.Dispose();
							p.BlockPermanentEvents = false;
						}
					}
					break;

			}
		}

		/// <summary>
		/// hard deletes the vehicle and crew at once; otherwise they are released to the game by
		/// marking the vehicle no longer needed and clearing the crew's persistence.
		/// </summary>
		public void Clear(bool hard)
		{
			DeleteMe = true;
			if (hard)
			{
				if (Main.CanWeUse(veh)) veh.Delete();
				foreach (Ped p in Team)
				{
					if (Main.CanWeUse(p)) p.Delete();
				}
			}
			else
			{
				if (Main.CanWeUse(veh)) veh.MarkAsNoLongerNeeded();
				foreach (Ped p in Team)
				{
					if (Main.CanWeUse(p)) p.IsPersistent = false;
				}
			}
		}
	}
}
