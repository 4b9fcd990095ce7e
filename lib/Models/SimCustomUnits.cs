using System;
using System.Collections.Generic;
using System.Reflection;

namespace AOLUtils
{
    // A custom unit of measure that a simulator's input file defines (physical type, unit, the unit system its
    // multiplier/offset refer to), with the values the project's Units table is to get.
    public class SimCustomUnits
    {
        public string PhysicalType, CustomUnit, UOMSystem;
        public double MultiplierInSim, OffsetInSim, MultiplierInAOL, OffsetInAOL;
        public bool DefinedInSim, MultiplierInSimInconsistentWithAOL, OffsetInSimInconsistentWithAOL;

        public SimCustomUnits(string sPhysicalType, string sCustomUnit, string sUOMSystem, double dMultiplier, double dOffset, bool bDefinedInSim)
        {
            PhysicalType = sPhysicalType;
            CustomUnit = sCustomUnit;
            UOMSystem = sUOMSystem;
            MultiplierInSim = dMultiplier;
            OffsetInSim = dOffset;
            DefinedInSim = bDefinedInSim;
        }

        // Sets each unit's AOL multiplier/offset (relative to the base units of eUOMSystem, which the inp values refer to)
        // after checking its physical type is known; bMUOWithToolTip: some unit's values refer to another unit system.
        public static string UpdateMultiplierAndOffset(UOMSystemTypeEnum eUOMSystem, UnitsGroup xUnitsGroup,
            ref Dictionary<string, Dictionary<string, SimCustomUnits>> dicPhysicalTypeUDicSimCustomUnits, out bool bMUOWithToolTip)
        {
            bMUOWithToolTip = false;
            string sErr = "";
            try
            {
                foreach (Dictionary<string, SimCustomUnits> dic in dicPhysicalTypeUDicSimCustomUnits.Values)
                {
                    foreach (SimCustomUnits x in dic.Values)
                    {
                        sErr = xUnitsGroup.GetUTIDBySysUTName(x.PhysicalType, out int iUTID);
                        if (sErr != "") goto Done;
                        x.MultiplierInAOL = x.MultiplierInSim;
                        x.OffsetInAOL = x.OffsetInSim;
                        if (x.UOMSystem != "" && !eUOMSystem.ToString().StartsWith(x.UOMSystem, StringComparison.OrdinalIgnoreCase))
                            bMUOWithToolTip = true;
                    }
                }
            }
            catch (Exception ex)
            {
                sErr = ex.Message + "\r\n" + ex.StackTrace;
            }
        Done:
            if (sErr != "")
                sErr += "\r\nRoutine=" + MethodBase.GetCurrentMethod().ReflectedType.Name + "." + MethodBase.GetCurrentMethod().ToString();
            return sErr;
        }
    }
}
