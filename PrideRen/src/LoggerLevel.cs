/*
 * Defines a fixed set of log levels, each with a name, a color, a numeric value and a stack-trace
 * flag, and indexes all of them by name and by value. Each Level registers itself in the two
 * static dictionaries as it is built, so the static fields below fill both lookups while the class
 * initializes.
 */
using System.Collections.Generic;
public class LoggerLevel {

	public class Level {
		public Level(string name, uint color, uint value = 0u, bool needStackTrace = false) {
			Name = name;
			Color = color;
			Value = value;
			NeedStackTrace = needStackTrace;
			// The dictionaries are created here, on first use, so registration does not depend on
			// where the dictionaries would otherwise be set up within the type's static
			// initialization.
			if (LoggerLevel.NameLevels == null)
			{
				LoggerLevel.NameLevels = new Dictionary<string, Level>();
			}

			if (LoggerLevel.ValueLevels == null) {
				LoggerLevel.ValueLevels = new Dictionary<uint, Level> ();
			}

			// Dictionary.Add throws on a repeated key, so two levels that share a value or a name
			// fail with ArgumentException. Inside static field initializers this surfaces as a
			// TypeInitializationException.
			LoggerLevel.ValueLevels.Add(value, this);
			LoggerLevel.NameLevels.Add(name, this);
		}

		public string Name { get; private set; }
		public uint Color { get; private set; }
		public uint Value { get; private set; }
		public bool NeedStackTrace { get; private set; }
		public override string ToString() { return Name; }
	}

	public static Dictionary<string, Level> NameLevels { get; private set;}
	public static Dictionary<uint, Level> ValueLevels { get; private set; }

	/// <summary>
	/// Values run from 0 for FATAL up to 1001 for UNITY_LOG and are all distinct, as registration
	/// requires. Only levels built with a true last argument have NeedStackTrace set.
	/// </summary>
	public static readonly Level FATAL = new Level ("FATAL", 0xff5e66ffU, 0, true);
	public static readonly Level ERROR = new Level ("ERROR", 0xff9595ffU, 200, true);
	public static readonly Level UNITY_ERROR = new Level ("UNITY_ERROR", 0xff0000ff, 201);
	public static readonly Level ASSET_ERROR = new Level ("ASSET_ERROR", 0xe1e9f4ff, 202);
	public static readonly Level WARNING = new Level ("WARNING", 0xfecf9cffU, 400);
	public static readonly Level WARNING_WITH_ST = new Level ("WARNING_WITH_ST", 0xfecf9cffU, 401, true);
	public static readonly Level UNITY_WARNING = new Level ("UNITY_WARNING", 0xffeb04ff, 402);
	public static readonly Level SYSTEM = new Level ("SYSTEM", 0xffffffff, 600);
    public static readonly Level INFO = new Level ("INFO", 0xcce6ffff, 601);
	public static readonly Level PHP_REQUEST = new Level ("PHP_REQUEST", 0xd89afeff, 602);
	public static readonly Level PHP_RESPONSE = new Level ("PHP_RESPONSE", 0xcb4efcff, 603);
    public static readonly Level LUASRV_SEND = new Level("LUASRV_SEND", 0x2557a8ff, 604);
    public static readonly Level TRANSPORT_SEND = new Level("TRANSPORT_SEND", 0xcfcf00ff, 605);
	
    public static readonly Level SPECIAL = new Level("SPECIAL", 0x00FF55FF, 800);

    public static readonly Level DEBUG = new Level ("DEBUG", 0xff9900ff, 801);
	public static readonly Level VERBOSE = new Level ("VERBOSE", 0xe0e0e0ffU, 1000);
	public static readonly Level UNITY_LOG = new Level ("UNITY_LOG", 0xffffffff, 1001);
}
