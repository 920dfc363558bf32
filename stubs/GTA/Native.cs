// Stand-in for the game's script host API (GTA.Native): native calls are logged with their arguments, and
// the query natives this project calls are answered from the stand-in world's state.
using GTA.Math;
using System.Collections.Generic;

namespace GTA.Native
{
	public enum Hash : ulong
	{
		ATTACH_VEHICLE_TO_TRAILER, DECOR_SET_BOOL, GET_DISTANCE_BETWEEN_COORDS, GET_ENTITY_SPEED_VECTOR,
		GET_ENTITY_UPRIGHT_VALUE, GET_VEHICLE_NODE_PROPERTIES, IS_BULLET_IN_AREA, SET_PED_COMBAT_ATTRIBUTES,
		SET_PED_PATH_CAN_DROP_FROM_HEIGHT, SET_PED_PATH_CAN_USE_CLIMBOVERS, SET_PED_PATH_MAY_DROP_FROM_HEIGHT,
		SET_PED_PATH_PREFER_TO_AVOID_WATER, SET_PED_PROP_INDEX, SET_VEHICLE_DOORS_LOCKED, SET_VEHICLE_MOD,
		TASK_ENTER_VEHICLE, TASK_START_SCENARIO_IN_PLACE, TASK_TURN_PED_TO_FACE_ENTITY, TASK_VEHICLE_DRIVE_TO_COORD,
		TASK_VEHICLE_DRIVE_TO_COORD_LONGRANGE, TASK_VEHICLE_ESCORT, TASK_VEHICLE_HELI_PROTECT,
		TASK_VEHICLE_MISSION_PED_TARGET,
	}

	public class OutputArgument
	{
		internal object Value = 0;
		public T GetResult<T>() => (T)Value;
	}

	public static class Function
	{
		public static List<(Hash Hash, object[] Args)> Log = new List<(Hash, object[])>();

		/// <summary>
		/// Logs the call. A task native goes into the open task sequence, or to the ped it names.
		/// </summary>
		public static void Call(Hash hash, params object[] args)
		{
			Log.Add((hash, args));
			if (!hash.ToString().StartsWith("TASK_")) return;
			if (TaskSequence.Open != null) TaskSequence.Open.Tasks.Add(hash.ToString());
			else if (args[0] is Ped p) p.TaskLog.Add(hash.ToString());
		}

		public static T Call<T>(Hash hash, params object[] args)
		{
			Call(hash, args);
			float F(int i) => (float)args[i];
			switch (hash)
			{
				case Hash.IS_BULLET_IN_AREA:
					return (T)(object)World.BulletImpacts.Exists(b => b.DistanceTo(new Vector3(F(0), F(1), F(2))) < F(3));
				case Hash.GET_ENTITY_UPRIGHT_VALUE:
					return (T)(object)((Entity)args[0]).UprightValue;
				case Hash.GET_ENTITY_SPEED_VECTOR:
					// The world velocity, or with relative set, its parts along the entity's right and forward
					// vectors (Y negative when it reverses).
					Entity e = (Entity)args[0];
					Vector3 v = e.Velocity, r = e.RightVector, f = e.ForwardVector;
					if ((bool)args[1]) v = new Vector3(v.X * r.X + v.Y * r.Y, v.X * f.X + v.Y * f.Y, v.Z);
					return (T)(object)v;
				case Hash.GET_DISTANCE_BETWEEN_COORDS:
					return (T)(object)new Vector3(F(0), F(1), F(2)).DistanceTo(new Vector3(F(3), F(4), F(5)));
				case Hash.GET_VEHICLE_NODE_PROPERTIES:
					((OutputArgument)args[4]).Value = World.RoadNodeFlags;
					return (T)(object)true;
			}
			return default(T);
		}
	}
}
