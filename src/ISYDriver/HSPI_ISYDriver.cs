/*
 * Declares the Insteon thermostat modes, numbered Off = 0 through PgrmCool = 7 in the same order
 * as the climate mode codes, and a static holder for nineteen string-to-int lookup tables.
 */
using System.Collections.Generic;

namespace ISYDriver
{
	// Modes for Insteon devices
	enum ThermostatModes { Off = 0, Heat, Cool, Auto, Fan, PgrmAuto, PgrmHeat, PgrmCool };
}

/// <summary>
/// No table field has an initializer, so each one is null until it is assigned, and reading one
/// before then throws NullReferenceException.
/// </summary>
internal class LookupTables
{
	static internal Dictionary<string, int> Table1;
	static internal Dictionary<string, int> Table2;
	static internal Dictionary<string, int> Table3;
	static internal Dictionary<string, int> Table4;
	static internal Dictionary<string, int> Table5;
	static internal Dictionary<string, int> Table6;
	static internal Dictionary<string, int> Table7;
	static internal Dictionary<string, int> Table8;
	static internal Dictionary<string, int> Table9;
	static internal Dictionary<string, int> Table10;
	static internal Dictionary<string, int> Table11;
	static internal Dictionary<string, int> Table12;
	static internal Dictionary<string, int> Table13;
	static internal Dictionary<string, int> Table14;
	static internal Dictionary<string, int> Table15;
	static internal Dictionary<string, int> Table16;
	static internal Dictionary<string, int> Table17;
	static internal Dictionary<string, int> Table18;
	static internal Dictionary<string, int> Table19;
}
