using Convoys;
using GTA;
using GTA.Math;
using GTA.Native;
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The test plays the game's part on the stand-in world: the player stands at the origin, the convoy
// spawns 500 north of it heading north, and its destination lies at y 2000.
public class EscortTests
{
	/// <summary>
	/// xUnit makes a new instance for every test, so this runs before each one. The current folder
	/// is set to the output folder so Main finds scripts/Convoys.xml. The new Player puts the
	/// player's ped back at the origin, out of any vehicle.
	/// </summary>
	public EscortTests()
	{
		Directory.SetCurrentDirectory(AppContext.BaseDirectory);
		World.Entities.Clear(); World.BulletImpacts.Clear(); World.RoadNodeFlags = 0;
		Function.Log.Clear(); UI.Shown.Clear(); Main.Texts.Clear();
		Game.GameTime = 0; Game.Player = new Player();
		Main.HardcoreMode = false; Escort.LackingModelsWarning = false;
	}

	/// <summary>
	/// The convoy spawns at (0, 500, 0) with heading 0, so in the stub its forward vector is +Y and
	/// its right vector +X. cargo goes inside the Convoy element, and mission goes ahead of it at
	/// the top level.
	/// </summary>
	static Convoy Spawn(string escorts, string cargo = "", string mission = "")
	{
		XmlDocument doc = new XmlDocument();
		doc.LoadXml("<Mission>" + mission + "<Convoy><Vehicle>stockade</Vehicle><Driver>s_m_m_armoured_01</Driver>" + cargo +
			"<Spawn X='0' Y='500' Z='0' Heading='0'/><Destination X='0' Y='2000' Z='0'/></Convoy>" + escorts + "</Mission>");
		return new Convoy(doc.DocumentElement);
	}

	/// <summary>
	/// One escort element with its vehicle markup, crew count and two weapons; attributes such as
	/// Side, State or X/Y/Z go on the Escort tag.
	/// </summary>
	static string Esc(string attributes, string vehicles = "<Vehicle><Model>dubsta</Model></Vehicle>", int crew = 2) =>
		"<Escort " + attributes + ">" + vehicles + "<Ped Number='" + crew + "'>s_m_y_swat_01</Ped><Weapon>WEAPON_PISTOL</Weapon><Weapon>WEAPON_SMG</Weapon></Escort>";

	/// <summary>
	/// Takes a ped out of its seat as SetIntoVehicle would, with no task. Its Position then reads
	/// its own stored position again, not the vehicle's, so tests that care about it move it
	/// explicitly.
	/// </summary>
	static void OnFoot(Ped p)
	{
		p.CurrentVehicle.Seats[Array.IndexOf(p.CurrentVehicle.Seats, p)] = null;
		p.CurrentVehicle = null;
	}

	[Fact]
	public void StartSpawnsTheConvoyAndItsEscortsAndTheDriverDrivesOff()
	{
		// Main reads scripts/Convoys.xml, and the driver's drive task comes from
		// Convoy.ProcessTick on this same tick.
		new Main().RaiseTick();
		Vehicle convoy = (Vehicle)World.Entities[0];
		Assert.Equal("stockade", convoy.Model.Name);
		Assert.Contains("TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE", convoy.Driver.TaskLog);
		Assert.Equal(2, World.Entities.Count(e => e.Model == "dubsta" && ((Vehicle)e).Driver != null));
	}

	[Fact]
	public void AnEscortIsBuiltFromItsElement()
	{
		// Nine crew are asked for, but a dubsta has three passenger seats plus the driver's, so
		// four are expected, the first at the wheel. Every member gets both weapons and one
		// SET_PED_COMBAT_ATTRIBUTES call with attribute 2, and the vehicle starts at speed 10.
		Escort e = Spawn(Esc("Side='front' DriveBy='false'", "<Vehicle BulletProofTires='true'><Model Color='12' SColor='3' Pearlcolor='5' Livery='2' BlipID='56'>dubsta</Model><Mod ID='11'>2</Mod></Vehicle>", 9)).Escorts[0];
		Assert.Equal(new object[] { (VehicleColor)12, (VehicleColor)3, (VehicleColor)5, 2, (BlipSprite)56 },
			new object[] { e.veh.PrimaryColor, e.veh.SecondaryColor, e.veh.PearlescentColor, e.veh.Livery, e.veh.CurrentBlip.Sprite });
		Assert.False(e.veh.CanTiresBurst);
		Assert.Contains(Function.Log, c => c.Hash == Hash.SET_VEHICLE_MOD && c.Args[0] == e.veh && (int)c.Args[1] == 11 && (int)c.Args[2] == 2);
		Assert.Equal(4, e.Team.Count);
		Assert.Same(e.Team[0], e.veh.Driver);
		Assert.All(e.Team, p => Assert.Equal(2, p.Weapons.Given.Count));
		Assert.Equal(4, Function.Log.Count(c => c.Hash == Hash.SET_PED_COMBAT_ATTRIBUTES && (int)c.Args[1] == 2));
		Assert.Equal(10, e.veh.Speed, 3);
	}

	[Theory]
	[InlineData("front", "", 0, 507.2f)]
	[InlineData("back", "", 0, 492.8f)]
	[InlineData("back", "<Cargo>trailers</Cargo>", 0, 479.8f)]
	[InlineData("left", "", -2.6f, 500)]
	[InlineData("right", "", 2.6f, 500)]
	public void EscortsArePlacedByTheirSide(string side, string cargo, float x, float y)
	{
		// The expected values follow from the convoy heading north: front and back move along Y
		// from 500, left and right along X. A hitched trailer pushes the back escort further
		// south, to 479.8 instead of 492.8.
		Vector3 at = Spawn(Esc("Side='" + side + "'"), cargo).Escorts[0].veh.Position;
		Assert.Equal(x, at.X, 2);
		Assert.Equal(y, at.Y, 2);
	}

	[Fact]
	public void StateAndSpawnPointComeFromTheElementAndHelicoptersStartRaised()
	{
		// Expects the Combat escort at its own X/Y/Z with one DriveTo, and the SecuringArea crew
		// on foot with a scenario whose name is passed as a string. The buzzard is expected at
		// height 100 although spawned at 0.
		Convoy c = Spawn(Esc("Side='back' State='Combat' X='5' Y='6' Z='0'") + Esc("Side='left' State='SecuringArea'") + Esc("Side='back'", "<Vehicle><Model>buzzard</Model></Vehicle>"));
		Assert.Equal(new Vector3(5, 6, 0), c.Escorts[0].veh.Position);
		Assert.StartsWith("DriveTo", c.Escorts[0].veh.Driver.TaskLog.Single());
		Assert.All(c.Escorts[1].Team, p => Assert.True(p.IsOnFoot && p.TaskLog.Contains("TASK_START_SCENARIO_IN_PLACE")));
		Assert.All(Function.Log.Where(l => l.Hash == Hash.TASK_START_SCENARIO_IN_PLACE), l => Assert.IsType<string>(l.Args[1]));
		Assert.Equal(100, c.Escorts[2].veh.Position.Z);
	}

	[Fact]
	public void MissingModelsFallBackThenBecomeDubstasWithAWarningNamingTheMod()
	{
		// A missing model with a FallbackVehicle takes the fallback without a warning. Without one
		// it becomes a dubsta and queues one warning holding the ModUsed text. A missing ped model
		// gives the player model, with one member.
		Escort e = Spawn(Esc("Side='back'", "<Vehicle><Model>nosuchcar</Model></Vehicle><FallbackVehicle><Model>stockade</Model></FallbackVehicle>")).Escorts[0];
		Assert.Equal("stockade", e.veh.Model.Name);
		Assert.Empty(Main.Texts);
		e = Spawn(Esc("Side='back'", "<Vehicle><Model>nosuchcar</Model></Vehicle>"), "", "<ModUsed>Police Pack</ModUsed>").Escorts[0];
		Assert.Equal("dubsta", e.veh.Model.Name);
		Assert.Contains("Police Pack", Main.Texts.Single());
		e = Spawn(Esc("Side='back'").Replace("s_m_y_swat_01", "nosuchped")).Escorts[0];
		Assert.Equal("player_zero", e.Team.Single().Model.Name);
	}

	[Fact]
	public void HardcoreModeHidesTheBlips()
	{
		// One member is taken out of the vehicle first so its own blip is checked too; every alpha
		// must be 0.
		Main.HardcoreMode = true;
		Escort e = Spawn(Esc("Side='back'")).Escorts[0];
		OnFoot(e.Team[1]);
		e.ProcessBehavior();
		Assert.Equal(0, e.veh.CurrentBlip.Alpha);
		Assert.All(e.Team, p => Assert.Equal(0, p.CurrentBlip.Alpha));
	}

	[Fact]
	public void AnEscortingBlipBlinksEachSecondAndStaysRedInCombat()
	{
		Escort e = Spawn(Esc("Side='back'")).Escorts[0];
		// Expects white at game times 1 and 500 and red at 1002, then red still at 2003 once in
		// Combat.
		Game.GameTime = 1; e.ProcessTick();
		Assert.Equal(BlipColor.White, e.veh.CurrentBlip.Color);
		Game.GameTime = 500; e.ProcessTick();
		Assert.Equal(BlipColor.White, e.veh.CurrentBlip.Color);
		Game.GameTime = 1002; e.ProcessTick();
		Assert.Equal(BlipColor.Red, e.veh.CurrentBlip.Color);
		e.State = EscortState.Combat;
		Game.GameTime = 2003; e.ProcessTick();
		Assert.Equal(BlipColor.Red, e.veh.CurrentBlip.Color);
	}

	[Fact]
	public void BulletsNearAnEscortPutTheConvoyInCombat()
	{
		Convoy c = Spawn(Esc("Side='back'"));
		c.ProcessTick();
		Assert.Equal(ConvoyState.DrivingToDestination, c.State);
		// An impact 40 north of the escort vehicle; the stub's IS_BULLET_IN_AREA answers true if
		// any impact lies closer than the radius asked for.
		World.BulletImpacts.Add(c.Escorts[0].veh.Position + new Vector3(0, 40, 0));
		c.ProcessTick();
		Assert.Equal(ConvoyState.Combat, c.State);
	}

	[Fact]
	public void ACrewFightingThePlayerOrDeadOrThePlayersVehicleTouchingIsAnAttackAndADeadEngineFlees()
	{
		// Each case spawns a fresh convoy, applies one change and runs one tick.
		Convoy Attack(Action<Convoy> act)
		{
			Convoy c = Spawn(Esc("Side='back'"));
			act(c);
			c.ProcessTick();
			return c;
		}
		Assert.False(Attack(c => { }).BeingAttacked);
		Assert.True(Attack(c => { c.Escorts[0].Team[0].IsInCombat = true; c.Escorts[0].Team[0].CombatTarget = Game.Player.Character; }).BeingAttacked);
		// With BeingAttacked set and the engine at 0, Convoy.ProcessTick picks Fleeing over
		// Combat.
		Assert.Equal(ConvoyState.Fleeing, Attack(c => { c.Escorts[0].Team[0].Health = 0; c.MainVehicle.EngineHealth = 0; }).State);
		// The player's dubsta stands 4 ahead of the escort's, under the 5 that the stub's
		// IsTouching allows for two vehicles 5 long.
		Assert.True(Attack(c => Game.Player.Character.SetIntoVehicle(World.CreateVehicle("dubsta", c.Escorts[0].veh.Position + new Vector3(0, 4, 0), 0), VehicleSeat.Driver)).BeingAttacked);
	}

	[Fact]
	public void CrewBoardThenEachSideGetsItsEscortTask()
	{
		Convoy c = Spawn(Esc("Side='front'") + Esc("Side='left'") + Esc("Side='back'") + Esc("Side='right'", "<Vehicle><Model>buzzard</Model></Vehicle>"));
		Ped walker = c.Escorts[2].Team[1];
		// While one member is on foot, it is told to enter any seat and the driver gets no task.
		OnFoot(walker);
		c.ProcessTick();
		Assert.Contains("EnterVehicle dubsta Any", walker.TaskLog);
		Assert.Empty(c.Escorts[2].veh.Driver.TaskLog);
		walker.SetIntoVehicle(c.Escorts[2].veh, VehicleSeat.Any);
		c.ProcessTick();
		// With all aboard, each driver holds exactly one task: front drives long range, left
		// escorts, back gets MISSION_PED_TARGET and the helicopter HELI_PROTECT.
		Assert.Equal(new[] { "TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE", "TASK_VEHICLE_ESCORT", "TASK_VEHICLE_MISSION_PED_TARGET", "TASK_VEHICLE_HELI_PROTECT" },
			c.Escorts.Select(e => e.veh.Driver.TaskLog.Single()));
	}

	[Fact]
	public void FollowersKeepUpWithTheConvoyAndTheLeadWaitsForIt()
	{
		Convoy c = Spawn(Esc("Side='back'") + Esc("Side='front'"));
		Escort back = c.Escorts[0], lead = c.Escorts[1];
		// With the main vehicle at 15 the back escort gets 20; 60 further south it speeds up to
		// 35; at y 1990, 10 short of the destination, it slows to 5.
		c.MainVehicle.Speed = 15;
		back.ProcessBehavior();
		Assert.Equal(20, back.veh.Driver.DrivingSpeed);
		back.veh.Position += new Vector3(0, -60, 0);
		back.ProcessBehavior();
		Assert.Equal(35, back.veh.Driver.DrivingSpeed);
		back.veh.Position = new Vector3(0, 1990, 0);
		back.ProcessBehavior();
		Assert.Equal(5, back.veh.Driver.DrivingSpeed);

		// The lead gives 12.5, then 25 once the road node has flags 64 and 2, which stay set for
		// the rest of the test. 60 further ahead it drops to 12.5, and 30 more brings it to 0.
		lead.ProcessBehavior();
		Assert.Equal(12.5f, lead.veh.Driver.DrivingSpeed);
		World.RoadNodeFlags = 64 | 2;
		lead.ProcessBehavior();
		Assert.Equal(25, lead.veh.Driver.DrivingSpeed);
		lead.veh.Position += new Vector3(0, 60, 0);
		lead.ProcessBehavior();
		Assert.Equal(12.5f, lead.veh.Driver.DrivingSpeed);
		lead.veh.Position += new Vector3(0, 30, 0);
		lead.ProcessBehavior();
		Assert.Equal(0, lead.veh.Driver.DrivingSpeed);
		// Facing east, 15 forward still gives 0. Speed -11 sets the velocity backwards along the
		// forward vector, so the relative speed vector reads Y -11 and the speed becomes 6.
		lead.veh.Heading = 90;
		lead.veh.Speed = 15;
		lead.ProcessBehavior();
		Assert.Equal(0, lead.veh.Driver.DrivingSpeed);
		lead.veh.Speed = -11;
		lead.ProcessBehavior();
		Assert.Equal(6, lead.veh.Driver.DrivingSpeed);
		lead.veh.Speed = 0;
		// A lead driver on foot is sent back to the driver's seat.
		OnFoot(lead.Team[0]);
		lead.ProcessBehavior();
		Assert.Contains("EnterVehicle dubsta Driver", lead.Team[0].TaskLog);
	}

	[Fact]
	public void AStuckEscortReversesNearThePlayerAndIsPutOnTheStreetFarAway()
	{
		// The vehicle is marked as having collided and lifted 3 off the street, then behavior runs
		// 12 times with the player 120 or 400 to the east. Near the player it gets a long-range
		// drive task and keeps its height; far away it is put on the street, which the stub places
		// at height 0, and set to speed 10.
		Escort Stuck(float playerDistance)
		{
			Escort e = Spawn(Esc("Side='back'")).Escorts[0];
			e.veh.HasCollidedWithAnything = true;
			e.veh.Position += new Vector3(0, 0, 3);
			Game.Player.Character.Position = e.veh.Position + new Vector3(playerDistance, 0, 0);
			for (int i = 0; i < 12; i++) e.ProcessBehavior();
			return e;
		}
		Escort near = Stuck(120);
		Assert.Contains("TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE", near.veh.Driver.TaskLog);
		Assert.Equal(3, near.veh.Position.Z);
		Escort far = Stuck(400);
		Assert.DoesNotContain("TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE", far.veh.Driver.TaskLog);
		Assert.Equal(0, far.veh.Position.Z);
		Assert.Equal(10, far.veh.Speed, 3);
	}

	[Fact]
	public void ADeadCrewMemberIsRemovedAndAnEscortWithNoCrewIsReleasedAndDropped()
	{
		Convoy c = Spawn(Esc("Side='back'"));
		Escort e = c.Escorts[0];
		Ped first = e.Team[0];
		// The first death removes the member from the team and removes its blip, and releases the
		// ped rather than deleting it.
		first.Health = 0;
		c.ProcessTick();
		Assert.Equal(new[] { false, false, true }, new[] { e.Team.Contains(first), first.CurrentBlip.Exists(), first.Exists() && !first.IsPersistent });
		e.Team[0].Health = 0;
		// The second death empties the team. Convoy.ProcessTick handles DeleteMe before ticking,
		// so an escort marked during one tick is only removed and released on the next, hence two
		// ticks.
		c.ProcessTick();
		c.ProcessTick();
		Assert.Empty(c.Escorts);
		Assert.True(e.veh.Exists());
		Assert.False(e.veh.IsPersistent);
	}

	[Fact]
	public void ACrewMemberTakesOverADeadConvoyDriverAndDrivesOn()
	{
		Convoy c = Spawn(Esc("Side='back'"));
		Ped p = c.Escorts[0].Team[1];
		OnFoot(p);
		// A crew member on foot, in cover, 3 from the main vehicle is expected to replace the dead
		// driver and queue one text. Once seated, its TaskSequenceProgress is still -1, so
		// Convoy.ProcessTick gives it the long-range drive.
		p.InCover = true;
		p.Position = c.MainVehicle.Position + new Vector3(3, 0, 0);
		c.Driver.Health = 0;
		c.ProcessTick();
		Assert.Same(p, c.Driver);
		Assert.Equal("Someone from the escort team has now the role of the driver.", Main.Texts.Single());
		Assert.Contains("EnterVehicle stockade Driver", p.TaskLog);
		p.SetIntoVehicle(c.MainVehicle, VehicleSeat.Driver);
		c.ProcessTick();
		Assert.Contains("TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE", p.TaskLog);
	}

	[Fact]
	public void AFleeingConvoyTurnsItsEscortsToCombatAndTheLeadFallsBack()
	{
		Convoy c = Spawn(Esc("Side='front'"));
		// Set directly: a fleeing convoy is expected to turn a front escort to Combat and move it
		// behind.
		c.State = ConvoyState.Fleeing;
		c.Escorts[0].ProcessBehavior();
		Assert.Equal(EscortState.Combat, c.Escorts[0].State);
		Assert.Equal(EscortSide.Behind, c.Escorts[0].SideEnum);
	}

	[Fact]
	public void InCombatALostEscortIsDroppedAHelicopterProtectsTheCargoAndAnUnseenEscortIsPutBackOnTheRoad()
	{
		// The escort sits at the destination while the convoy driver is on foot at y 300, 1700
		// away; it is expected to be dropped with one text.
		Convoy c = Spawn(Esc("Side='back' State='Combat' X='0' Y='2000' Z='0'"));
		OnFoot(c.Driver);
		c.Driver.Position = new Vector3(0, 300, 0);
		c.Escorts[0].ProcessBehavior();
		Assert.True(c.Escorts[0].DeleteMe);
		Assert.Equal("You have lost one of the enemy Escorts.", Main.Texts.Single());

		// The player stands 1000 south of the convoy. With the pilot in combat, the protect task
		// targets the stockade, which is the cargo entity when no trailer is given. With the pilot
		// out, the test only checks that nothing throws.
		Escort heli = Spawn(Esc("Side='back' State='Combat'", "<Vehicle><Model>buzzard</Model></Vehicle>")).Escorts[0];
		Game.Player.Character.Position = new Vector3(0, -500, 0);
		heli.veh.Driver.IsInCombat = true;
		heli.ProcessBehavior();
		Assert.Contains(Function.Log, l => l.Hash == Hash.TASK_VEHICLE_HELI_PROTECT && l.Args[2] is Vehicle v && v.Model == "stockade");
		OnFoot(heli.veh.Driver);
		heli.ProcessBehavior();

		// IsOnScreen stays false in the stub, so the lifted escort is expected back on the street
		// at height 0, with its walker back aboard and the driver on MISSION_PED_TARGET.
		Escort e = Spawn(Esc("Side='back' State='Combat'")).Escorts[0];
		e.veh.Position += new Vector3(0, 0, 3);
		OnFoot(e.Team[1]);
		e.ProcessBehavior();
		Assert.Contains("TASK_VEHICLE_MISSION_PED_TARGET", e.veh.Driver.TaskLog);
		Assert.Equal(0, e.veh.Position.Z);
		Assert.True(e.Team[1].IsInVehicle(e.veh));
	}

	[Fact]
	public void GuardsFaceThePlayerAndOneInCombatTurnsTheEscortToCombat()
	{
		// In SecuringArea every guard turns to face the player and gets combat attributes; one
		// guard in combat turns the whole escort to Combat.
		Escort e = Spawn(Esc("Side='back' State='SecuringArea'")).Escorts[0];
		e.ProcessBehavior();
		Assert.All(e.Team, p => Assert.Contains("TASK_TURN_PED_TO_FACE_ENTITY", p.TaskLog));
		Assert.All(e.Team, p => Assert.Contains(Function.Log, l => l.Hash == Hash.SET_PED_COMBAT_ATTRIBUTES && l.Args[0] == p));
		e.Team[1].IsInCombat = true;
		e.ProcessBehavior();
		Assert.Equal(EscortState.Combat, e.State);
	}

	[Fact]
	public void AbortedDeletesEverything()
	{
		// After one tick and Aborted, all 10 created entities must be deleted, since Main clears
		// the convoy hard.
		Main m = new Main();
		m.RaiseTick();
		m.RaiseAborted();
		Assert.Equal(10, World.Entities.Count);
		Assert.DoesNotContain(World.Entities, e => e.Exists());
	}

	[Fact]
	public void TextsAreShownOneAfterAnother()
	{
		Main m = new Main();
		Main.AddSubtitleText("one");
		Main.AddQueuedHelpText("two");
		// The constructor left game time at 0, so the first tick shows one and sets the next slot
		// to 5000. At 4999 it is too early; at 5000 two is shown, as the check is TextTimeRef <=
		// GameTime.
		m.RaiseTick();
		Game.GameTime = 4999;
		m.RaiseTick();
		Assert.Equal(new[] { "one" }, UI.Shown);
		Game.GameTime = 5000;
		m.RaiseTick();
		Assert.Equal(new[] { "one", "two" }, UI.Shown);
	}
}
