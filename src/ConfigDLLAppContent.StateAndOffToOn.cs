/*
 * Serves a configuration component. It resolves installation and model paths, keeps a table of
 * indexed configuration timestamps current, answers attribute queries chosen by task and attribute
 * IDs, and runs the offline-to-online conversion for one model or for every model in the project.
 * Most methods report failure by returning a non-empty error string with the routine name
 * appended, and an empty string means success, so callers chain steps with "text == """. The
 * timestamp methods read index fields that InitCfgTimeStampSpecial fills, so it has to run first.
 * Every configuration-database query in this file runs under m_cnCfgDBSQLLockObject.
 */
using AOLUtils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Threading;
namespace AOLConfigDLL
{
	public partial class ConfigDLLAppContent : ClientAppContent
	{
		/// <summary>
		/// Returned as they stand by GetTagCfgInfo for attribute IDs 2 through 7. This file only
		/// reads these fields and never assigns them.
		/// </summary>
		public static short m_TagValueDataType;
		public static string m_CimioDevice;
		public static string m_CimioFormat;
		public static string m_CimioSource;
		public static string m_CimioUnit;
		public static string m_TagName;
		public const int TimestampRecordLength = 19;
		public const int QualityFieldStartPosition = 20;
		private static Dictionary<string, KeyValuePair<long, Dictionary<DateTime, Dictionary<DateTime, long>>>> RawDataPositionCache;
		private static string m_DriveSave;
		private static string m_DirSave;
		/// <summary>
		/// The base class initializes before this class does, so anything Initialize relies on from
		/// ClientAppContent is already set up.
		/// </summary>
		public ConfigDLLAppContent()
		{
			base.Initialize();
			this.Initialize();
		}
		public void Initialize()
		{
			string text = "";
			if (text.Length > 0)
			{
				text = string.Concat(new string[]
				{
					text,
					"\r\nRoutine=",
					MethodBase.GetCurrentMethod().ReflectedType.Name,
					".",
					MethodBase.GetCurrentMethod().ToString()
				});
				throw new Exception(text);
			}
		}
		/// <summary>
		/// Wraps a static field, so the flag is shared by every instance and every caller in the
		/// process.
		/// </summary>
		public static bool Initialized
		{
			get
			{
				return ConfigDLLAppContent.m_Initialized;
			}
			set
			{
				ConfigDLLAppContent.m_Initialized = value;
			}
		}
		/// <summary>
		/// Each lookup runs only while the previous one returned an empty string, which means
		/// success. The internal version comes first, then the directory lookup that uses it. The
		/// PATH lookup runs only while m_EnvVarPathSave is still empty, so once it stores a
		/// non-empty value the lookup is not repeated.
		/// </summary>
		public static string GetAPAPROOMFXeqDir()
		{
			string text = "";
			string sAPlusInternalVersion = "";
			try
			{
				text = ConfigDLLAppContent.GetAPlusInternalVersion(out sAPlusInternalVersion);
				if (text.Length == 0)
				{
					text = AppUtils.GetAPAPROOMFXeqDir(sAPlusInternalVersion);
				}
				if (text.Length == 0 && ConfigDLLAppContent.m_EnvVarPathSave.Length == 0)
				{
					text = AppUtils.GetPathFromEnvVar("PATH", out ConfigDLLAppContent.m_EnvVarPathSave);
				}
			}
			catch (Exception ex)
			{
				text = ex.Message + "\r\n" + ex.StackTrace;
			}
			// On any failure the four AppUtils directory fields are cleared, so callers never see
			// a mix of resolved and unresolved paths.
			if (text.Length > 0)
			{
				AppUtils.m_APrSystemXeqDir = "";
				AppUtils.m_APXeqDir = "";
				AppUtils.m_APXeqDrive = "";
				AppUtils.m_OOMFXeqDir = "";
				text = string.Concat(new string[]
				{
					text,
					"\r\nRoutine=",
					MethodBase.GetCurrentMethod().ReflectedType.Name,
					".",
					MethodBase.GetCurrentMethod().ToString()
				});
			}
			return text;
		}
		/// <summary>
		/// Gets the model's run type, name and online folder by MID, derives the model type from
		/// the name, asks for the var-list database file name, and joins it to the online folder.
		/// For example, online folder "D:\On" and file "M.mdf" give "D:\On\M.mdf". On any failure
		/// the out value stays "".
		/// </summary>
		public static string GetVarListDBNameByMID(int iMID, out string sVarDBDataFilePathName)
		{
			string text = "";
			short iAPRunType;
			string sModelName;
			string sModelPath;
			string sOnLinePath;
			bool bHasHEOSubflowsheet;
			string sUnusedAttr1;
			string sUnusedAttr2;
			string sVarDBName;
			string sUnused1;
			string sUnused2;
			sVarDBDataFilePathName = "";
			try
			{
				text = ConfigDLLAppContent.GetModelAttrsByMID(iMID, out iAPRunType, out bHasHEOSubflowsheet, out sModelName, out sModelPath, out sOnLinePath, out sUnusedAttr1, out sUnusedAttr2);
				if (text.Length == 0)
				{
					text = FileFolderUtils.GetVarListDBName(TypeUtils.GetModelType(sModelName), iAPRunType, sModelName, out sUnused1, out sVarDBName, out sUnused2);
					if (text.Length == 0)
					{
						sVarDBDataFilePathName = Path.Combine(sOnLinePath, sVarDBName);
					}
				}
			}
			catch (Exception ex)
			{
				text = ex.Message + "\r\n" + ex.StackTrace;
			}
			if (text.Length > 0)
			{
				text = string.Concat(new string[]
				{
					text,
					"\r\nRoutine=",
					MethodBase.GetCurrentMethod().ReflectedType.Name,
					".",
					MethodBase.GetCurrentMethod().ToString()
				});
			}
			return text;
		}
		/// <summary>
		/// Looks up the position of each named timestamp entry once and caches it in static fields.
		/// UpdateTimeStamps and UpdateTimestampsForFieldsInVariablesTable use these fields as range
		/// bounds and comparison values. Unlike most methods here, this one throws instead of
		/// returning the error text.
		/// </summary>
		public static void InitCfgTimeStampSpecial()
		{
			string text = "";
			try
			{
				ConfigDLLAppContent.m_IndexTagAdded = AOLSystemHelper.GetCfgTimeStampIndex("Tag_Added");
				ConfigDLLAppContent.m_IndexTagName = AOLSystemHelper.GetCfgTimeStampIndex("Tags_TagName");
				ConfigDLLAppContent.m_IndexTID = AOLSystemHelper.GetCfgTimeStampIndex("Tags_TID");
				ConfigDLLAppContent.m_IndexVarAdded = AOLSystemHelper.GetCfgTimeStampIndex("Variable_Added");
				ConfigDLLAppContent.m_IndexVariableName = AOLSystemHelper.GetCfgTimeStampIndex("Variables_Name");
				ConfigDLLAppContent.m_IndexVarID = AOLSystemHelper.GetCfgTimeStampIndex("Variables_VarID");
				ConfigDLLAppContent.m_IndexModelAdded = AOLSystemHelper.GetCfgTimeStampIndex("Model_Added");
				ConfigDLLAppContent.m_IndexModelName = AOLSystemHelper.GetCfgTimeStampIndex("Models_ModelName");
				ConfigDLLAppContent.m_IndexMID = AOLSystemHelper.GetCfgTimeStampIndex("Models_MID");
				ConfigDLLAppContent.m_IndexFormAdded = AOLSystemHelper.GetCfgTimeStampIndex("Form_Added");
				ConfigDLLAppContent.m_IndexFormName = AOLSystemHelper.GetCfgTimeStampIndex("Forms_FormName");
				ConfigDLLAppContent.m_IndexFID = AOLSystemHelper.GetCfgTimeStampIndex("Forms_FID");
			}
			catch (Exception ex)
			{
				text = ex.Message + "\r\n" + ex.StackTrace;
			}
			if (text.Length > 0)
			{
				text = string.Concat(new string[]
				{
					text,
					"\r\nRoutine=",
					MethodBase.GetCurrentMethod().ReflectedType.Name,
					".",
					MethodBase.GetCurrentMethod().ToString()
				});
				throw new Exception(text);
			}
		}
		/// <summary>
		/// Stamps every index from iA to iZ inclusive with one value. For example, iA=5 and iZ=7
		/// set entries 5, 6 and 7. If iA is greater than iZ, nothing is set. Callers pass a "name"
		/// index as iA and an "ID" index as iZ, so each section's fields must sit in that order.
		/// Errors are thrown, not returned.
		/// </summary>
		public static void UpdateSectionTimeStamp(short iA, short iZ, double dVal)
		{
			string text = "";
			try
			{
				for (short i = iA; i <= iZ; i += 1)
				{
					AOLSystemHelper.SetCfgTimeStampByIndex((int)i, dVal);
				}
			}
			catch (Exception ex)
			{
				text = ex.Message + "\r\n" + ex.StackTrace;
			}
			if (text.Length > 0)
			{
				text = string.Concat(new string[]
				{
					text,
					"\r\nRoutine=",
					MethodBase.GetCurrentMethod().ReflectedType.Name,
					".",
					MethodBase.GetCurrentMethod().ToString()
				});
				throw new Exception(text);
			}
		}
		/// <summary>
		/// Stamps the Variables_Name through Variables_VarID range with the current time as an OLE
		/// Automation date. It turns the exception UpdateSectionTimeStamp throws into the returned
		/// error string.
		/// </summary>
		public static string UpdateTimestampsForFieldsInVariablesTable()
		{
			string text = "";
			try
			{
				ConfigDLLAppContent.UpdateSectionTimeStamp(ConfigDLLAppContent.m_IndexVariableName, ConfigDLLAppContent.m_IndexVarID, DateTime.Now.ToOADate());
			}
			catch (Exception ex)
			{
				text = ex.Message + "\r\n" + ex.StackTrace;
			}
			if (text.Length > 0)
			{
				text = string.Concat(new string[]
				{
					text,
					"\r\nRoutine=",
					MethodBase.GetCurrentMethod().ReflectedType.Name,
					".",
					MethodBase.GetCurrentMethod().ToString()
				});
			}
			return text;
		}
		/// <summary>
		/// One timestamp is taken before the loop, so every entry written in this call gets the
		/// same value.
		/// </summary>
		public static string UpdateTimeStamps(ref short[] arrIndex, ref double[] arrTimeStamp)
		{
			string text = "";
			try
			{
				double oADate = DateTime.Now.ToOADate();
				for (short i = 0; i < arrIndex.Length; i += 1)
				{
					AOLSystemHelper.SetCfgTimeStampByIndex((int)arrIndex[(int)i], oADate);
					// An "added" index also stamps the field range of its section. For example, if
					// arrIndex holds m_IndexVarAdded, that entry and every entry from
					// Variables_Name to Variables_VarID get the timestamp, and arrTimeStamp[0]
					// receives it. Indices that match no "added" field only stamp themselves.
					if (arrIndex[(int)i] == ConfigDLLAppContent.m_IndexTagAdded)
					{
						ConfigDLLAppContent.UpdateSectionTimeStamp(ConfigDLLAppContent.m_IndexTagName, ConfigDLLAppContent.m_IndexTID, oADate);
					}
					else
					{
						if (arrIndex[(int)i] == ConfigDLLAppContent.m_IndexVarAdded)
						{
							ConfigDLLAppContent.UpdateSectionTimeStamp(ConfigDLLAppContent.m_IndexVariableName, ConfigDLLAppContent.m_IndexVarID, oADate);
						}
						else
						{
							if (arrIndex[(int)i] == ConfigDLLAppContent.m_IndexModelAdded)
							{
								ConfigDLLAppContent.UpdateSectionTimeStamp(ConfigDLLAppContent.m_IndexModelName, ConfigDLLAppContent.m_IndexMID, oADate);
							}
							else
							{
								if (arrIndex[(int)i] == ConfigDLLAppContent.m_IndexFormAdded)
								{
									ConfigDLLAppContent.UpdateSectionTimeStamp(ConfigDLLAppContent.m_IndexFormName, ConfigDLLAppContent.m_IndexFID, oADate);
								}
							}
						}
					}
					// arrTimeStamp must be at least as long as arrIndex. If it is shorter, the
					// out-of-range exception ends the loop and comes back as the error string.
					arrTimeStamp[(int)i] = oADate;
				}
			}
			catch (Exception ex)
			{
				text = ex.Message + "\r\n" + ex.StackTrace;
			}
			if (text.Length > 0)
			{
				text = string.Concat(new string[]
				{
					text,
					"\r\nRoutine=",
					MethodBase.GetCurrentMethod().ReflectedType.Name,
					".",
					MethodBase.GetCurrentMethod().ToString()
				});
			}
			return text;
		}
		/// <summary>
		/// Stamps only the listed indices with one shared time. Unlike the ref overload, it does
		/// not expand "added" entries to their sections and does not write the time back.
		/// </summary>
		public static string UpdateTimeStamps(short[] arrIndex)
		{
			string text = "";
			try
			{
				double oADate = DateTime.Now.ToOADate();
				for (short i = 0; i < arrIndex.Length; i += 1)
				{
					AOLSystemHelper.SetCfgTimeStampByIndex((int)arrIndex[(int)i], oADate);
				}
			}
			catch (Exception ex)
			{
				text = ex.Message + "\r\n" + ex.StackTrace;
			}
			if (text.Length > 0)
			{
				text = string.Concat(new string[]
				{
					text,
					"\r\nRoutine=",
					MethodBase.GetCurrentMethod().ReflectedType.Name,
					".",
					MethodBase.GetCurrentMethod().ToString()
				});
			}
			return text;
		}
		/// <summary>
		/// Only attribute 17 maps to a name, the configuration log file. Any other ID returns an
		/// empty string.
		/// </summary>
		private static string GetAOLFileName(int AttribID)
		{
			string result = "";
			string sFileName = string.Empty;
			try
			{
				if (AttribID == 17)
				{
					sFileName = ConfigDLLAppContent.m_fnConfigLog;
				}
			}
			catch (Exception ex)
			{
				result = ex.Message + "\r\n" + ex.StackTrace;
			}
			if (result.Length > 0)
			{
				result = string.Concat(new string[]
				{
					result,
					"\r\nRoutine=",
					MethodBase.GetCurrentMethod().ReflectedType.Name,
					".",
					MethodBase.GetCurrentMethod().ToString()
				});
			}
			return sFileName;
		}
		/// <summary>
		/// The type code starts at 5 and becomes 1 for IDs 83, 89, 148 and 173. An ID that matches
		/// no case returns null with type 5.
		/// </summary>
		private static object GetSetupParam(int AttribID, bool IsGet, float outRVal, string outSVal, out short iAOLDType)
		{
			string text = "";
			object result = null;
			iAOLDType = 5;
			try
			{
				switch (AttribID)
				{
				case 83:
					iAOLDType = 1;
					result = ConfigDLLAppContent.GetSetupVal("ConnectListSize");
					break;
				case 89:
					iAOLDType = 1;
					result = ConfigDLLAppContent.GetSetupVal("DisableCimio");
					break;
				case 144:
					result = ConfigDLLAppContent.GetSetupVal("CimioSmartDesc");
					break;
				case 145:
					result = ConfigDLLAppContent.GetSetupVal("CimioSmartUnits");
					break;
				case 146:
					result = ConfigDLLAppContent.GetSetupVal("CimioAGDesc");
					break;
				case 147:
					result = ConfigDLLAppContent.GetSetupVal("CimioAGUnits");
					break;
				case 148:
					iAOLDType = 1;
					result = ConfigDLLAppContent.GetSetupVal("DebugPrintLevel");
					break;
				case 173:
					iAOLDType = 1;
					// This value comes from the base class's static field rather than from a setup
					// lookup.
					result = AppContentBase.m_TreatSuspectedAsGood;
					break;
				}
			}
			catch (Exception ex)
			{
				text = ex.Message + "\r\n" + ex.StackTrace;
			}
			if (text.Length > 0)
			{
				text = string.Concat(new string[]
				{
					text,
					"\r\nRoutine=",
					MethodBase.GetCurrentMethod().ReflectedType.Name,
					".",
					MethodBase.GetCurrentMethod().ToString()
				});
			}
			return result;
		}
		/// <summary>
		/// Only ID 1 queries the database, reading the tag's DCSReadIgnore column by TID. IDs 2
		/// through 7 return the static fields and ignore TID. Any other ID gives null with type
		/// code 5.
		/// </summary>
		public static object GetTagCfgInfo(int AttribID, int TID, bool IsGet, float outRVal, string outSVal, out short iApoDType)
		{
			string text = "";
			object result = null;
			iApoDType = 5;
			result = null;
			try
			{
				switch (AttribID)
				{
				case 1:
					iApoDType = 1;
					result = ConfigDLLAppContent.GetTagCfgVal("DCSReadIgnore", TID);
					break;
				case 2:
					iApoDType = 1;
					result = ConfigDLLAppContent.m_TagValueDataType;
					break;
				case 3:
					result = ConfigDLLAppContent.m_CimioDevice;
					break;
				case 4:
					result = ConfigDLLAppContent.m_CimioFormat;
					break;
				case 5:
					result = ConfigDLLAppContent.m_CimioSource;
					break;
				case 6:
					result = ConfigDLLAppContent.m_CimioUnit;
					break;
				case 7:
					result = ConfigDLLAppContent.m_TagName;
					break;
				}
			}
			catch (Exception ex)
			{
				text = ex.Message + "\r\n" + ex.StackTrace;
			}
			if (text.Length > 0)
			{
				text = string.Concat(new string[]
				{
					text,
					"\r\nRoutine=",
					MethodBase.GetCurrentMethod().ReflectedType.Name,
					".",
					MethodBase.GetCurrentMethod().ToString()
				});
			}
			return result;
		}
		/// <summary>
		/// Reads one column of one Tags row. The field name is put in brackets with each ']'
		/// doubled, so a name such as "a]b" becomes "[a]]b]" and stays one identifier. TID is
		/// numeric and is appended as text.
		/// </summary>
		public static object GetTagCfgVal(string sFieldName, int iTID)
		{
			string text = "";
			object result = DBNull.Value;
			try
			{
				string cfgSQL;
				cfgSQL = string.Concat(new string[]
				{
					"SELECT [",
					(sFieldName ?? "").Replace("]", "]]"),
					"] FROM Tags WHERE TID=",
					iTID.ToString()
				});
				// Access to the shared configuration connection is serialized with every other
				// query in this class that uses the same lock object.
				lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
				{
					text = SQLDBUtils.GetConfigInfo(ConfigDLLAppContent.GetCfgDBCn(), cfgSQL, out result);
				}
				// A null from the query is changed to DBNull.Value, so a caller only has to test
				// for one "no value" result.
				if (text.Length == 0 && (result == DBNull.Value || result == null))
				{
					result = DBNull.Value;
				}
			}
			catch (Exception ex)
			{
				text = ex.Message + "\r\n" + ex.StackTrace;
			}
			if (text.Length > 0)
			{
				text = string.Concat(new string[]
				{
					text,
					"\r\nRoutine=",
					MethodBase.GetCurrentMethod().ReflectedType.Name,
					".",
					MethodBase.GetCurrentMethod().ToString()
				});
			}
			return result;
		}
		/// <summary>
		/// TaskID chooses the source: 1 for setup parameters, 3 for tag configuration by TID, and 5
		/// for file names. Any other TaskID leaves oVal null and the type code 5. Any non-zero
		/// IsGet counts as true.
		/// </summary>
		public static void GetAValue(int TaskID, int AttribID, int TID, int IsGet, float outRVal, string outSVal, ref short iAOLDType, ref object oVal)
		{
			string text = "";
			iAOLDType = 5;
			oVal = null;
			try
			{
				bool isGet;
				if (IsGet == 0)
				{
					isGet = false;
				}
				else
				{
					isGet = true;
				}
				if (TaskID != 1)
				{
					if (TaskID != 3)
					{
						if (TaskID == 5)
						{
							oVal = ConfigDLLAppContent.GetAOLFileName(AttribID);
						}
					}
					else
					{
						oVal = ConfigDLLAppContent.GetTagCfgInfo(AttribID, TID, isGet, outRVal, outSVal, out iAOLDType);
					}
				}
				else
				{
					oVal = ConfigDLLAppContent.GetSetupParam(AttribID, isGet, outRVal, outSVal, out iAOLDType);
				}
			}
			catch (Exception ex)
			{
				text = ex.Message + "\r\n" + ex.StackTrace;
			}
			if (text.Length > 0)
			{
				text = string.Concat(new string[]
				{
					text,
					"\r\nRoutine=",
					MethodBase.GetCurrentMethod().ReflectedType.Name,
					".",
					MethodBase.GetCurrentMethod().ToString()
				});
			}
		}
		/// <summary>
		/// The version reported is always VersionHelper's default simulator external version.
		/// </summary>
		public static string GetHYSYSExternalVersion(SqlConnection cn, out string sHYSYSExternalVersion)
		{
			string result = "";
			sHYSYSExternalVersion = "";
			try
			{
				sHYSYSExternalVersion = VersionHelper.DefaultSimulatorExternalVersion;
			}
			catch (Exception ex)
			{
				result = ex.Message + "\r\n" + ex.StackTrace;
			}
			if (result.Length > 0)
			{
				result = string.Concat(new string[]
				{
					result,
					"\r\nRoutine=",
					MethodBase.GetCurrentMethod().ReflectedType.Name,
					".",
					MethodBase.GetCurrentMethod().ToString()
				});
			}
			return result;
		}
		/// <summary>
		/// Gives the culture name of the calling thread, such as "en-US", not a value read from a
		/// server.
		/// </summary>
		public static string GetServerCulture(out string sServerCulture)
		{
			string result = "";
			sServerCulture = "";
			try
			{
				sServerCulture = Thread.CurrentThread.CurrentCulture.ToString();
			}
			catch (Exception ex)
			{
				result = ex.Message + "\r\n" + ex.StackTrace;
			}
			if (result.Length > 0)
			{
				result = string.Concat(new string[]
				{
					result,
					"\r\nRoutine=",
					MethodBase.GetCurrentMethod().ReflectedType.Name,
					".",
					MethodBase.GetCurrentMethod().ToString()
				});
			}
			return result;
		}
		/// <summary>
		/// Runs a chain of guarded steps, each only while text is still empty, so the first failure
		/// skips everything after it. The steps are: model lookup by MID, name-length check, wait
		/// time, non-empty name, optional unit refresh, model-file existence, baseline log path,
		/// conversion by model type, optional dangling-variable checks, and the variable-spec
		/// update.
		/// </summary>
		public static string OffToOn(IAOLConfig xTheConfig, string sClientFolderName, bool bDoCopy, bool bCheckDanglingVar, string sNames, string sTypes, bool bGenBoth, int iMID, bool bGenVarList, int iMaxNumberOfNodesPerBatch, int iWaitTime, bool bHasHEOSubflowsheetFromUserInput, ref ICallBackAgent xCallBackAgent, bool bRefreshUnits, out List<string> lstPathToAIBlock, out List<string> lstAIBlockCfgXML)
		{
			string text = "";
			string sLogFilePathName = "";
			short iModelType = 0;
			short iAPRunType = 0;
			string sModelName = "";
			string sModelFileFolderPathName = "";
			bool bHasHEOSubflowsheetFromFile = false;
			string sOnLinePath = "";
			string sUnusedAttr1;
			string sUnusedAttr2;
			int iWaitAfterOpenedFileSeconds = 0;
			string sFileInfo = "";
			lstPathToAIBlock = new List<string>();
			lstAIBlockCfgXML = new List<string>();
			try
			{
				CallBackAgent.SendMessageBack(xCallBackAgent, DateTime.Now.ToString(Thread.CurrentThread.CurrentUICulture) + "   " + AOLLocalization.Properties.Resources.StartingOfflineToOnlineOperation);
				text = ConfigDLLAppContent.GetModelAttrsByMID(iMID, out iAPRunType, out bHasHEOSubflowsheetFromFile, out sModelName, out sModelFileFolderPathName, out sOnLinePath, out sUnusedAttr1, out sUnusedAttr2);
				if (text == "")
				{
					text = ProjectUtils.CheckModelNameLengthForAnExistingModel(AppContentBase.ProjectName, sModelName);
				}
				if (text == "")
				{
					text = ConfigDLLAppContent.GetWaitAfterModelOpen(iMID, out iWaitAfterOpenedFileSeconds);
				}
				if (text == "" && sModelName == "")
				{
					text = AOLLocalization.Properties.Resources.RetrievedModelNameIsEmpty;
				}
				if (text == "" && bRefreshUnits)
				{
					text = ConfigDLLAppContent.RefreshUnitsInProjInfo();
				}
				// The model file is the model name joined to its folder. A missing file stops the
				// run before any conversion starts.
				if (text == "")
				{
					string sModelFilePathName = Path.Combine(sModelFileFolderPathName, sModelName);
					if (!File.Exists(sModelFilePathName))
					{
						text = string.Format(AOLLocalization.Properties.Resources.ModelFileDoesNotExist, sModelFilePathName);
					}
				}
				if (text == "")
				{
					CallBackAgent.SendMessageBack(xCallBackAgent, string.Format(AOLLocalization.Properties.Resources.ModelNameArgs, sModelName));
					text = FileFolderUtils.DynamicModelBaselineTextFilePathName(sOnLinePath, sModelName, out sLogFilePathName);
				}
				if (text == "")
				{
					// An old baseline log is removed before conversion. A failed delete is
					// ignored, so a locked file does not stop the run.
					if (File.Exists(sLogFilePathName))
					{
						try
						{
							File.Delete(sLogFilePathName);
						}
						catch
						{
						}
					}
					iModelType = TypeUtils.GetModelType(sModelName);
					// For types 1, 2 and 9, run type 1 uses CxsOffToOn and run type 2 uses
					// APEOOffToOn. bGenBoth runs both, with APEO only if Cxs succeeded. For
					// example, type 2 with run type 1 and bGenBoth false runs only Cxs. Type 4
					// goes to ConfigUtils. A type that matches no case converts nothing and leaves
					// text empty, so the later steps still run.
					switch (iModelType)
					{
					case 1:
					case 2:
					case 9:
						if (iAPRunType == 1 || bGenBoth)
						{
							text = ConfigDLLAppContent.CxsOffToOn(xTheConfig, sClientFolderName, bDoCopy, sNames, sTypes, bGenVarList, iModelType, sModelName, iMID, sModelFileFolderPathName, sOnLinePath, bHasHEOSubflowsheetFromFile, iAPRunType, iMaxNumberOfNodesPerBatch, iWaitTime, bHasHEOSubflowsheetFromUserInput, iWaitAfterOpenedFileSeconds, ref xCallBackAgent, out lstPathToAIBlock, out lstAIBlockCfgXML);
						}
						if (text == "" && (iAPRunType == 2 || bGenBoth))
						{
							text = ConfigDLLAppContent.APEOOffToOn(bDoCopy, sNames, sTypes, bGenVarList, iMID, iModelType, sModelName, sModelFileFolderPathName, sOnLinePath, bHasHEOSubflowsheetFromFile, iAPRunType, ref xCallBackAgent);
						}
						break;
					case 4:
						text = ConfigUtils.AUOffToOn(AppContentBase.ProjectName, ConfigDLLAppContent.m_ConfigDataFilePathName, bDoCopy, sNames, sTypes, bGenVarList, iMID, iModelType, sModelName, sModelFileFolderPathName, sOnLinePath, bHasHEOSubflowsheetFromFile, iAPRunType, ref xCallBackAgent);
						break;
					case 3:
					case 5:
					case 6:
					case 7:
					case 8:
					case 10:
						text = ConfigDLLAppContent.CxsOffToOn(xTheConfig, sClientFolderName, bDoCopy, sNames, sTypes, bGenVarList, iModelType, sModelName, iMID, sModelFileFolderPathName, sOnLinePath, bHasHEOSubflowsheetFromFile, iAPRunType, iMaxNumberOfNodesPerBatch, iWaitTime, bHasHEOSubflowsheetFromUserInput, iWaitAfterOpenedFileSeconds, ref xCallBackAgent, out lstPathToAIBlock, out lstAIBlockCfgXML);
						break;
					}
				}
				if (text == "" && bCheckDanglingVar)
				{
					bool bCheckModel;
					// Dangling-variable checks apply to type 4 always, to types 1, 2 and 9 only
					// with run type 2, and to no other type.
					switch (iModelType)
					{
					case 4:
						bCheckModel = true;
						break;
					case 1:
					case 2:
					case 9:
						bCheckModel = (iAPRunType == 2);
						break;
					default:
						bCheckModel = false;
						break;
					}
					if (bCheckModel)
					{
						lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
						{
							text = SQLDBUtils.ChkDanglingVarForAModel(AppContentBase.ProjectName, ConfigDLLAppContent.GetCfgDBCn(), ConfigDLLAppContent.m_PwOnServer, sClientFolderName, true, iMID, false, out sFileInfo);
						}
						// Information text is forwarded even when the check returned an error,
						// because sFileInfo is tested separately from text.
						if (sFileInfo != "")
						{
							CallBackAgent.SendMessageBack(xCallBackAgent, sFileInfo);
						}
						// The reference check runs only after the model check succeeded.
						if (text == "")
						{
							lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
							{
								text = SQLDBUtils.ChkDanglingVarRef(ConfigDLLAppContent.GetCfgDBCn(), sClientFolderName, false, out sFileInfo);
							}
							if (sFileInfo != "")
							{
								CallBackAgent.SendMessageBack(xCallBackAgent, sFileInfo);
							}
						}
					}
				}
				if (text == "")
				{
					text = ConfigDLLAppContent.UpdateVarSpecAfterOff2OnForAModel(sClientFolderName, iMID);
				}
				if (text == "")
				{
					CallBackAgent.SendMessageBack(xCallBackAgent, DateTime.Now.ToString(Thread.CurrentThread.CurrentUICulture) + "   " + AOLLocalization.Properties.Resources.OfflineToOnlineOperationCompletedSuccessfully);
				}
			}
			catch (Exception ex)
			{
				text = ex.Message + "\r\n" + ex.StackTrace;
			}
			// After a failure during a run that was generating a var list, the var-list database
			// files named by ConfigUtils.m_VarDBDataFilePathName are removed. Any delete error, or
			// an exception from the delete, is appended to the error text.
			if (text.Length > 0)
			{
				text = string.Concat(new string[]
				{
					text,
					"\r\nRoutine=",
					MethodBase.GetCurrentMethod().ReflectedType.Name,
					".",
					MethodBase.GetCurrentMethod().ToString()
				});
				try
				{
					if (bGenVarList && File.Exists(ConfigUtils.m_VarDBDataFilePathName))
					{
						string sDeleteError = FileFolderUtils.DeleteSQLDBFiles(ConfigUtils.m_VarDBDataFilePathName);
						if (sDeleteError != "")
						{
							text = text + "\r\n" + sDeleteError;
						}
					}
				}
				catch (Exception ex2)
				{
					text = string.Concat(new string[]
					{
						text,
						"\r\n",
						ex2.Message,
						"\r\n",
						ex2.StackTrace
					});
				}
			}
			// Called on both the success and the failure path, so the configuration database's
			// change time is always updated.
			ConfigDLLAppContent.SetConfigDBChangeTimeStamp();
			return text;
		}
		/// <summary>
		/// Reads every model ordered by MID and builds arrays indexed by row. It refreshes units
		/// once, then calls OffToOn for each model with bRefreshUnits and bGenBoth set to false.
		/// The first model that fails stops the loop, and later models are not processed. The
		/// output maps are keyed by the upper-cased model name. Two names that differ only in case
		/// make Add throw, and the outer catch returns that as the error.
		/// </summary>
		public static string OffToOnForAllModels(IAOLConfig xTheConfig, string sClientFolderName, bool bDoCopy, bool bCheckDanglingVar, short iVarListFlag, ref ICallBackAgent xObj, out Dictionary<string, Tuple<string, short>> dicModelNameUModelNameModelTypeMap, out Dictionary<string, List<string>> dicModelNameUPathToAIBlockMap, out Dictionary<string, List<string>> dicModelNameUAIBlockCfgXMLMap)
		{
			string text = "";
			string sNames = "";
			string sTypes = "";
			string[] arrOnLinePath = null;
			short[] arrAPRunType = null;
			string[] arrModelName = null;
			int[] arrNodesPerBatch = null;
			string[] arrUpdateOnlineFiles = null;
			int[] arrWaitTime = null;
			bool[] arrHasEOSubflowsheet = null;
			bool bGenVarList = false;
			dicModelNameUModelNameModelTypeMap = new Dictionary<string, Tuple<string, short>>();
			dicModelNameUPathToAIBlockMap = new Dictionary<string, List<string>>();
			dicModelNameUAIBlockCfgXMLMap = new Dictionary<string, List<string>>();
			DataTable dataTable = null;
			try
			{
				string cfgSQL = "SELECT MID, ModelName, ModelNameUserEntered, APRunType, APRunTypeUserEntered, ModelPath, ModelPathUserEntered, OnLinePath, OnLinePathUserEntered, NumberOfNodesPerBatch, NumberOfNodesPerBatchUserEntered, WaitAfterOpen, WaitAfterOpenUserEntered, WaitBeforeClose, WaitBeforeCloseUserEntered, ObjectList, RunModelInRTOMode, UpdateOnlineFiles FROM Models ORDER BY MID";
				lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
				{
					text = SQLDBUtils.GetCliRS(ConfigDLLAppContent.GetCfgDBCn(), cfgSQL, out dataTable);
				}
				if (text == "")
				{
					int count = dataTable.Rows.Count;
					// A project with no models only sends a message and returns an empty string,
					// which is success.
					if (count <= 0)
					{
						CallBackAgent.SendMessageBack(xObj, AOLLocalization.Properties.Resources.ThereIsNoModelInThisProject);
					}
					else
					{
						text = ConfigDLLAppContent.RefreshUnitsInProjInfo();
						if (text.Length <= 0)
						{
							int[] arrMID = new int[count];
							string[] arrModelPath = new string[count];
							arrNodesPerBatch = new int[count];
							arrWaitTime = new int[count];
							arrHasEOSubflowsheet = new bool[count];
							arrUpdateOnlineFiles = new string[count];
							// Online path, run type and model name are kept only when iVarListFlag
							// is 1 or more. They are read only on the flag-1 path and, for the
							// model name, when a var list was generated, which also needs flag 1
							// or 2.
							if (iVarListFlag >= 1)
							{
								arrOnLinePath = new string[count];
								arrAPRunType = new short[count];
								arrModelName = new string[count];
							}
							int iRow = 0;
							foreach (DataRow dataRow in dataTable.Rows)
							{
								arrHasEOSubflowsheet[iRow] = false;
								// The direct casts assume these columns are non-null int, short
								// and bool. A DBNull in any of them throws, and the outer catch
								// returns the error.
								arrMID[iRow] = (int)dataRow["MID"];
								if (dataRow["ModelPath"] != DBNull.Value)
								{
									arrModelPath[iRow] = dataRow["ModelPath"].ToString();
								}
								else
								{
									arrModelPath[iRow] = "";
								}
								if (iVarListFlag >= 1)
								{
									if (dataRow["OnLinePath"] != DBNull.Value)
									{
										arrOnLinePath[iRow] = dataRow["OnLinePath"].ToString();
									}
									else
									{
										arrOnLinePath[iRow] = "";
									}
									arrAPRunType[iRow] = (short)dataRow["APRunType"];
									arrModelName[iRow] = dataRow["ModelName"].ToString();
								}
								arrNodesPerBatch[iRow] = (int)dataRow["NumberOfNodesPerBatch"];
								string sModelName = dataRow["ModelName"].ToString();
								short modelType;
								modelType = TypeUtils.GetModelType(sModelName);
								dicModelNameUModelNameModelTypeMap.Add(sModelName.ToUpper(), new Tuple<string, short>(sModelName, modelType));
								// For types 5 and 10, the wait after opening is the user's value
								// if one was entered; otherwise it is derived from the model file
								// size. If that derivation fails, break leaves the row loop with
								// text set, so no model is converted.
								if (modelType == 5 || modelType == 10)
								{
									if ((bool)dataRow["WaitAfterOpenUserEntered"])
									{
										arrWaitTime[iRow] = (int)dataRow["WaitAfterOpen"];
									}
									else
									{
										int iSeconds = 0;
										text = FileFolderUtils.GetSecondsToWaitAfterOpenedModelFileFromFileSize(arrModelPath[iRow].ToString(), sModelName, out iSeconds);
										if (text.Length > 0)
										{
											break;
										}
										arrWaitTime[iRow] = iSeconds;
									}
									// A model counts as having an EO subflowsheet when it runs in
									// RTO mode, or when any listed object, once trimmed, ends in "
									// (EO Sub-Flowsheet)" in any letter case. For example, "Sub1
									// (eo sub-flowsheet) " matches.
									if ((bool)dataRow["RunModelInRTOMode"])
									{
										arrHasEOSubflowsheet[iRow] = true;
									}
									else if (dataRow["ObjectList"] != DBNull.Value)
									{
										// ObjectList stores semicolons in a replaced form. They
										// are restored before splitting, so each entry becomes one
										// object name.
										string[] arrObjects = dataRow["ObjectList"].ToString().Replace(AOLConstants.SemicolonReplacement, AOLConstants.StringSemicolon).Split(AOLConstants.CharArraySemicolon);
										foreach (string sObject in arrObjects)
										{
											if (sObject.Trim().EndsWith(" (EO Sub-Flowsheet)", StringComparison.InvariantCultureIgnoreCase))
											{
												arrHasEOSubflowsheet[iRow] = true;
												break;
											}
										}
									}
								}
								else if (modelType == 2 || modelType == 9 || modelType == 1)
								{
									// For types 1, 2 and 9, the wait time is WaitBeforeClose only
									// for run type 1 and 0 otherwise. All other types use 0.
									if ((short)dataRow["APRunType"] == 1)
									{
										arrWaitTime[iRow] = (int)dataRow["WaitBeforeClose"];
									}
									else
									{
										arrWaitTime[iRow] = 0;
									}
								}
								else
								{
									arrWaitTime[iRow] = 0;
								}
								if (dataRow["UpdateOnlineFiles"] != DBNull.Value)
								{
									arrUpdateOnlineFiles[iRow] = dataRow["UpdateOnlineFiles"].ToString();
								}
								else
								{
									arrUpdateOnlineFiles[iRow] = "";
								}
								// An empty or null file filter becomes "*", so
								// FilterFileFolderList always gets a non-empty pattern. Stored
								// filters have their semicolons restored.
								if (string.IsNullOrEmpty(arrUpdateOnlineFiles[iRow]))
								{
									arrUpdateOnlineFiles[iRow] = "*";
								}
								else
								{
									arrUpdateOnlineFiles[iRow] = arrUpdateOnlineFiles[iRow].Replace(AOLConstants.SemicolonReplacement, AOLConstants.StringSemicolon);
								}
								iRow++;
							}
							// The table is disposed and set to null here, so the cleanup after the
							// catch only acts when an exception left it alive.
							if (dataTable != null)
							{
								dataTable.Clear();
								dataTable.Dispose();
								dataTable = null;
							}
							if (text.Length == 0)
							{
								// The loop condition tests text, so the first failing model ends
								// the whole pass.
								for (int j = 0; j < count && text == ""; j++)
								{
									sNames = "";
									sTypes = "";
									// Without bDoCopy, sNames and sTypes stay empty, and OffToOn
									// gets no file list to copy.
									if (bDoCopy)
									{
										text = FileFolderUtils.GetFolderContents(arrModelPath[j], out sNames, out sTypes, false);
										if (text == "")
										{
											text = FileFolderUtils.FilterFileFolderList(arrUpdateOnlineFiles[j], false, ref sNames, ref sTypes);
										}
									}
									if (text == "")
									{
										// Flag 0 never regenerates the var list and flag 2 always
										// does. Flag 1 regenerates only when the model file is
										// newer than the var-list database. Any other value leaves
										// bGenVarList false, because nothing assigns it.
										if (iVarListFlag == 0)
										{
											bGenVarList = false;
										}
										else if (iVarListFlag == 2)
										{
											bGenVarList = true;
										}
										else if (iVarListFlag == 1)
										{
											string path;
											path = Path.Combine(arrModelPath[j], arrModelName[j]);
											double dModelFileTime = 0.0;
											if (File.Exists(path))
											{
												dModelFileTime = File.GetLastWriteTime(path).ToOADate();
											}
											else
											{
												text = string.Format(AOLLocalization.Properties.Resources.ModelFileDoesNotExistOnServerMachine, path);
											}
											if (text == "")
											{
												string sUnused1;
												string sVarDBName;
												string sUnused2;
												text = FileFolderUtils.GetVarListDBName(TypeUtils.GetModelType(arrModelName[j]), arrAPRunType[j], arrModelName[j], out sUnused1, out sVarDBName, out sUnused2);
												path = Path.Combine(arrOnLinePath[j], sVarDBName);
												if (text == "")
												{
													double dVarListDBTime;
													if (File.Exists(path))
													{
														dVarListDBTime = File.GetLastWriteTime(path).ToOADate();
													}
													else
													{
														dVarListDBTime = 0.0;
													}
													// A missing database counts as time 0.0, so it is
													// always regenerated. For example, a model time of
													// 10.5 against a database time of 10.2 gives true.
													bGenVarList = (dModelFileTime > dVarListDBTime);
												}
											}
										}
									}
									if (text == "")
									{
										List<string> lstPathToAIBlock;
										List<string> lstAIBlockCfgXML;
										text = ConfigDLLAppContent.OffToOn(xTheConfig, sClientFolderName, bDoCopy, bCheckDanglingVar, sNames, sTypes, false, arrMID[j], bGenVarList, arrNodesPerBatch[j], arrWaitTime[j], arrHasEOSubflowsheet[j], ref xObj, false, out lstPathToAIBlock, out lstAIBlockCfgXML);
										// AI block results are recorded only for a successful run
										// that generated a var list and returned both lists
										// non-empty.
										if (text == "" && bGenVarList && lstPathToAIBlock.Count > 0 && lstAIBlockCfgXML.Count > 0)
										{
											dicModelNameUPathToAIBlockMap.Add(arrModelName[j].ToUpper(), lstPathToAIBlock);
											dicModelNameUAIBlockCfgXMLMap.Add(arrModelName[j].ToUpper(), lstAIBlockCfgXML);
										}
									}
								}
								if (text == "")
								{
									CallBackAgent.SendMessageBack(xObj, AOLLocalization.Properties.Resources.OfflineToOnlineOperationForAllModelsCompletedSuccessfully);
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				text = ex.Message + "\r\n" + ex.StackTrace;
			}
			// Disposes the table if an exception struck before the in-loop cleanup had run.
			if (dataTable != null)
			{
				dataTable.Clear();
				dataTable.Dispose();
				dataTable = null;
			}
			if (text.Length > 0)
			{
				text = string.Concat(new string[]
				{
					text,
					"\r\nRoutine=",
					MethodBase.GetCurrentMethod().ReflectedType.Name,
					".",
					MethodBase.GetCurrentMethod().ToString()
				});
			}
			return text;
		}
	}
}
