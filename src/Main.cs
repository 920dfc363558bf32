using GTA;
using GTA.Math;
using GTA.Native;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Convoys
{
	/// <summary>
	/// The script the game's script host creates and ticks. It runs the convoy of scripts/Convoys.xml.
	/// </summary>
	public class Main : Script
	{
		public static bool HardcoreMode = false;
		static Random Rand = new Random();
		internal static Queue<string> Texts = new Queue<string>();
		int TextTimeRef = 0;
		Convoy ConvoyRunning;

		public enum Nodetype
		{
			Road
		}

		public Main()
		{
			Tick += OnTick;
			Aborted += OnAborted;
		}

		void OnTick(object sender, EventArgs e)
		{
			if (ConvoyRunning == null)
			{
				XmlDocument Mission = new XmlDocument();
				Mission.Load("scripts/Convoys.xml");
				bool.TryParse(Mission.DocumentElement.GetAttribute("HardcoreMode"), out HardcoreMode);
				ConvoyRunning = new Convoy(Mission.DocumentElement);
			}
			ConvoyRunning.ProcessTick();

			// Queued texts are shown one after another, each for five seconds.
			if (Texts.Count > 0 && TextTimeRef <= Game.GameTime)
			{
				UI.ShowSubtitle(Texts.Dequeue(), 5000);
				TextTimeRef = Game.GameTime + 5000;
			}
		}

		void OnAborted(object sender, EventArgs e)
		{
			if (ConvoyRunning != null) ConvoyRunning.Clear(true);
		}

		/// <summary>
		/// A random number from min to max, both included.
		/// </summary>
		public static int RandomInt(int min, int max)
		{
			return Rand.Next(min, max + 1);
		}

		public static void AddSubtitleText(string text)
		{
			Texts.Enqueue(text);
		}

		public static void AddQueuedHelpText(string text)
		{
			Texts.Enqueue(text);
		}

		public static void SetDecorBool(string decor, Entity e, bool value)
		{
			Function.Call(Hash.DECOR_SET_BOOL, e, decor, value);
		}

		public static bool CanWeUse(Entity e)
		{
			return e != null && e.Exists();
		}

		/// <summary>
		/// The bit values set in the flags of the road node at pos, such as 64.
		/// </summary>
		public static List<int> RoadFlagsActiveHere(Vector3 pos)
		{
			OutputArgument Density = new OutputArgument();
			OutputArgument Flags = new OutputArgument();
			Function.Call<bool>(Hash.GET_VEHICLE_NODE_PROPERTIES, pos.X, pos.Y, pos.Z, Density, Flags);
			int flags = Flags.GetResult<int>();
			List<int> Active = new List<int>();
			for (int bit = 1; bit != 0; bit <<= 1)
			{
				if ((flags & bit) != 0) Active.Add(bit);
			}
			return Active;
		}

		public static bool AreEntitiesNearTarget(Entity target, List<Entity> entities, float range)
		{
			return entities.Exists(e => CanWeUse(e) && e.IsInRangeOf(target.Position, range));
		}

		/// <summary>
		/// The street position next to pos. Only road nodes are asked for, so sidewalk is not read.
		/// </summary>
		public static Vector3 GenerateSpawnPos(Vector3 pos, Nodetype type, bool sidewalk)
		{
			return World.GetNextPositionOnStreet(pos);
		}
	}
}
