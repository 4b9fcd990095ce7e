/*
 * Declares the operations a client invokes on the configuration service: configuration cycles, tag
 * and model validation, off-line to on-line conversion, database reports and direct SQL access to
 * the project database. Most members return a String and pass further results through out and ref
 * parameters, the ref ones carrying values in both directions. ProjectPath and TheAOLProject are
 * write-only, so the client supplies the project context and does not read it back.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace AOLUtils
{
    // What a client calls on the configuration service (TheConfig).
    public interface IAOLConfig
    {
        String StartCfgCycle();
        String VarMDBExists(int iMID, out bool bVarMDBExists);
        String SaveRTInfo(string sRTInfoContent, out string sRTInfoFName);
        String SetDynamicFlagForModel(String sModelName, out bool bIsDynamic);
        String GetAllCIMIODevice(ref double dTime, ref string[,] DeviceInfo);
        String GetAllADSADataSources(ref string sADSAIfo, out string[] arrDataSources);
        String ValidateATagFromDataSource(string sTagName, string sDataSource, ref string sDescription, ref string sUnit, ref string sADSAInfo, ref int iValidationStatus);
        String GetVarPropsFromVarList(int lMID, int ID, ref string sUnits, ref string sValue, ref int XID);
        /// <summary>
        /// Takes the client's ICallBackAgent by ref, the channel through which that interface lets
        /// progress messages be sent and StopTask be read; the two out lists return AI block paths
        /// and their configuration XML.
        /// </summary>
        String OffToOn(string ClientFolderName, bool bDoCopy, bool CheckDanglingVar, string sNames, string sTypes, bool bGenBoth, int iMID, bool bGenVarList, int iMaxNumberOfNodesPerBatch, int iWaitTime, bool bHasHEOSubflowsheetFromUserInput, ref ICallBackAgent xObj, out List<String> lstPathToAIBlock, out List<String> lstAIBlockCfgXML);
        String ChkDanglingVarRef(string sClientFolderName, bool DoCopy, out string sRpt);
        String UpdateModelsTableDuringOff2On(string sModelName, ModelTypeEnum iModelType, string sObjectList, bool bIsDynamicCase, bool bHasRefSYSReactorForCalibration, ref int iNumberOfTopHEOSubflowsheets, ref List<string> lstTopHEOSubflowsheet, ref List<string> lstHEOVarPrefix, ref List<int> lstPreviousXID);
        String UpdatePathToAIBlockCfgXMLInModelsTable(string sModelName, ModelTypeEnum iModelType, List<String> lstPathToAIBlockCfgXML);
        /// <summary>
        /// Returns Int16 rather than String, unlike most members here; SvrValidateEx adds
        /// iValidationOption and the in/out string sMisc.
        /// </summary>
        Int16 SvrValidate(string TagName, short DataType, string CIMIODevice, string CIMIOSource, string CIMIOUnit, string CIMIOFormat, ref string Description, ref string Units, ref float Value, ref string CValue, ref Int16 Qual);
        Int16 SvrValidateEx(string TagName, short DataType, string CIMIODevice, string CIMIOSource, string CIMIOUnit, string CIMIOFormat, short iValidationOption, ref string Description, ref string Units, ref float Value, ref string CValue, ref Int16 Qual, ref string sMisc);
        String GetDCSValue(string TagName, Int16 DataType, string CIMIODevice, string CIMIOSource, string CIMIOUnit, string CIMIOFormat, string sDataSource, bool bUseDSForOnline, float fPDBackupUsedForReading, ref float Value, ref string CValue, ref short Qual, ref short iRet, ref string sMisc);
        String GenDBRpt(Int16 iRptType, string sDeviceOrSuf, ref string sFName, ref string sFileContent);
        string ProjectPath { set; }
        /// <summary>
        /// The direct database members each take sPw first; GetCliRS hands the selected rows back
        /// as a DataTable and GetConfigInfo returns a single Object.
        /// </summary>
        String GetCliRS(string sPw, string sSQL, out DataTable rs);
        String ExecuteCommands(string sPw, string[] arrCommand);
        String ExecuteNonQuery(string sPw, string sSQL);
        String Table2TxtFile(string sPw, string sTableName, string sSchemaIni, string sCommand, string sClientFolderName, string sFileContentHeader);
        String GetWholeDump(string sPw, string ClientFolderName, ref string[] arrTable, string sDelimiter, out string textDB);
        String ChangeAndConfirm(string sPw, string sSQLCommit, string sSQLConfirm, int nCountLeft);
        Object GetConfigInfo(string sPw, string sSQL);
        IAOLProject TheAOLProject { set; }
    }
}
