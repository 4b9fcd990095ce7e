/*
 * Holds the units of measure in the base group's dictionary, keyed by UID text, and a second group
 * of unit types keyed by ID, and answers case-insensitive name lookups over both. A unit type is
 * found by its system name, and a unit by type ID plus name, so the type lookup feeds the unit
 * lookups, as the multiplier check shows. ClearCache empties both groups together. Lookups return
 * an empty string on success and a localized not-found message naming the routine otherwise.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace AOLUtils
{
    // The units of measure (table Units, keyed by UID) and their types (table UnitsTypes, keyed by ID)
    public class UnitsGroup : AOLRecordGroup<Unit>
    {
        public AOLRecordGroup<UnitType> m_UnitTypes = new AOLRecordGroup<UnitType>("UnitsTypes", "ID");
        public UnitsGroup() : base("Units", "UID") { }
        public Dictionary<string, UnitType> dicUnitType => m_UnitTypes.m_dic;

        public override void ClearCache() { base.ClearCache(); m_UnitTypes.ClearCache(); }

        public string GetUTIDBySysUTName(string sSysUTName, out int iUTID)
        {
            // Takes the first unit type whose Name (the system name, not UnitsType, the display
            // name) equals sSysUTName ignoring case; with no match iUTID is 0 and the message
            // names the searched value.
            UnitType x = dicUnitType.Values.FirstOrDefault(u => string.Equals(u.Name.GetStringValue(), sSysUTName, StringComparison.OrdinalIgnoreCase));
            iUTID = x == null ? 0 : x.ID;
            return x == null ? string.Format(AOLLocalization.Properties.Resources.NotFound, sSysUTName) + "\r\nRoutine=UnitsGroup.GetUTIDBySysUTName" : "";
        }

        // the UID (as text) of the unit of type iUnitTypeID that application eApp names sName
        public string GetUIDByNameByAppType(UOMPurposeEnum ePurpose, AOLAppTypeEnum eApp, int iUnitTypeID, string sName, out string sIndex)
        {
            // Type ID and name must match, the name ignoring case; for AOLAppTypeEnum.APLUS a unit
            // also needs UsedInAPlus null or true, for any other application that flag is not
            // checked. The first match in dictionary order wins.
            Unit x = m_dic.Values.FirstOrDefault(u => u.TypeID == iUnitTypeID && (eApp != AOLAppTypeEnum.APLUS || u.UsedInAPlus.IsNull || u.UsedInAPlus.GetBoolValue())
                && string.Equals(u.Name.GetStringValue(), sName, StringComparison.OrdinalIgnoreCase));
            sIndex = x == null ? "" : x.UID.ToString();
            return x == null ? string.Format(AOLLocalization.Properties.Resources.NotFound, sName) + "\r\nRoutine=UnitsGroup.GetUIDByNameByAppType" : "";
        }

        // replace the custom (removable) units by the rows of rsUnits
        public string SetCustomUnits(DataTable rsUnits)
        {
            // The keys are copied into a list first because removing from m_dic while enumerating
            // it would throw. A new row whose UID equals a kept, non-removable unit's UID replaces
            // that unit, since the indexer overwrites.
            foreach (string sKey in m_dic.Where(kv => kv.Value.Removable.GetBoolValue()).Select(kv => kv.Key).ToList())
                m_dic.Remove(sKey);
            foreach (DataRow dr in rsUnits.Rows)
            {
                Unit x = new Unit();
                x.SetFields(dr);
                m_dic[x.UID.ToString()] = x;
            }
            return "";
        }

        // flag the custom units of the simulator whose multiplier/offset differ from those of the same unit here
        public string CheckMultiplersAndOffsetsDefinedInSim(UOMSystemTypeEnum eSystem, Dictionary<string, Dictionary<string, SimCustomUnits>> dicPhysicalTypeUDicSimCustomUnits)
        {
            foreach (SimCustomUnits itm in dicPhysicalTypeUDicSimCustomUnits.Values.SelectMany(d => d.Values))
            {
                if (GetUTIDBySysUTName(itm.PhysicalType, out int iUTID) != "") continue;
                Unit x = m_dic.Values.FirstOrDefault(u => u.TypeID == iUTID && string.Equals(u.Name.GetStringValue(), itm.CustomUnit, StringComparison.OrdinalIgnoreCase));
                if (x == null) continue;
                // Relative tolerance of one part per million with a floor of 1: MultiplierInAOL
                // 2000 allows a difference up to 0.002, and 0.5 allows 0.000001. Entries whose
                // physical type or unit is not found keep their earlier flags.
                itm.MultiplierInSimInconsistentWithAOL = Math.Abs(x.Factor.GetDoubleValue() - itm.MultiplierInAOL) > 1e-6 * Math.Max(1, Math.Abs(itm.MultiplierInAOL));
                itm.OffsetInSimInconsistentWithAOL = Math.Abs(x.Offset.GetDoubleValue() - itm.OffsetInAOL) > 1e-6 * Math.Max(1, Math.Abs(itm.OffsetInAOL));
            }
            return "";
        }
    }
}
