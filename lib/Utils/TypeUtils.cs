/*
 * Maps a model file name or path to its model type code by extension.
 */
using System;
using System.IO;

namespace AOLUtils
{
    public static class TypeUtils
    {
        // Model type from the extension of a model file name or path.
        public static short GetModelType(string sModelName)
        {
            // Surrounding spaces and trailing double quotes are stripped and case is ignored, so a
            // name like Plant.BKP followed by a quote gives eAspenPlus.
            switch (Path.GetExtension((sModelName ?? "").Trim().TrimEnd('"')).ToLowerInvariant())
            {
                case ".hsc": case ".hsz": case ".usc": return (short)ModelTypeEnum.Hysys;
                case ".apw": case ".apwz": case ".bkp": case ".inp": case ".appdf": return (short)ModelTypeEnum.eAspenPlus;
                case ".acmf": return (short)ModelTypeEnum.EOSteadyState;
                case ".edr": return (short)ModelTypeEnum.EDR_Flowsheet;
                case ".gpj": return (short)ModelTypeEnum.Gproms;
                case ".pips": return (short)ModelTypeEnum.PIPESIMModel;
                case ".m": return (short)ModelTypeEnum.SimMFile;
                case ".mdl": return (short)ModelTypeEnum.SimMLFile;
                case ".mpc": case ".ccf": return (short)ModelTypeEnum.MPC;
                case ".dll": return (short)ModelTypeEnum.MT_DOTNET;
                // Any other extension, or none at all (as for a null name), maps to MT_CUSTOM.
                default: return (short)ModelTypeEnum.MT_CUSTOM;
            }
        }
    }
}
