/*
 * Declares process-wide static state for the ConfigDLLAppContent partial class (client maps,
 * engine and server handles, a SQL connection with its own lock object, column indices and lookup
 * tables) and a separate RawDataInfo holder of four settable values. Because every field here is
 * static, each value is shared by all instances in the application domain.
 */
using System;
using System.Collections.Generic;
using AOLServiceDLL;
using System.Data.SqlClient;
using ASCClassLib380;
using APSERVERDLLLib;
using static AOLConfigDLL.ModuleConfigLogHandling;
namespace AOLConfigDLL
{
    public partial class ConfigDLLAppContent : AOLUtils.ClientAppContent
    {

        /// <summary>
        /// Generic try-parse signature: returns whether conversion succeeded and delivers the
        /// converted value through the out parameter, so callers can pass any parser matching this
        /// shape.
        /// </summary>
        public delegate bool TryParse<In, Out>(In input, out Out output);
        /// <summary>
        /// Two-dimensional string table; null until assigned, so readers must check before
        /// indexing.
        /// </summary>
        public static string[,] m_arrDeviceInfo=null;
        public static CIMIODeviceGroup m_CIMIODeviceGroup = new CIMIODeviceGroup();
        /// <summary>
        /// Keyed by string; Dictionary.Add throws on a duplicate key, whereas the indexer
        /// overwrites.
        /// </summary>
        public static Dictionary<string, TheClient> m_dicClient = new Dictionary<string, TheClient>();
        public static List<string> m_lstClientID = new List<string>();
        /// <summary>
        /// Null until a thread is created and assigned; nothing starts here.
        /// </summary>
        public static System.Threading.Thread m_CfgCycleThread = null;

        public static AOLUtils.IAOLExeAgent m_CfgExeAgent = null;

        public static AOLServiceDLL.TheAOLDCOM m_AOLDCOM = null;

        private static bool m_Initialized = false;
        public static int m_PID = 0;
        public static string m_PwOnServer = "";
        public static string m_EnvVarPathSave = "";
        /// <summary>
        /// Starts at 1, not 0.
        /// </summary>
        public static int m_NextClientID = 1;
        public static string m_CurrentOwner = "";
        public static bool m_APInUse = false;
        public static bool m_CfgTimerEnabled = false;
        public static int m_ChangeLogSize = -1;
        public static string m_fnConfigLog = "";

        /// <summary>
        /// Int16 index fields; each starts at 0 until assigned.
        /// </summary>
        public static Int16 m_IndexTagAdded = 0;
        public static Int16 m_IndexVarAdded = 0;
        public static Int16 m_IndexModelAdded = 0;
        public static Int16 m_IndexFormAdded = 0;
        public static Int16 m_IndexTagName = 0;
        public static Int16 m_IndexVariableName = 0;
        public static Int16 m_IndexModelName = 0;
        public static Int16 m_IndexFormName = 0;
        public static Int16 m_IndexTID = 0;
        public static Int16 m_IndexVarID = 0;
        public static Int16 m_IndexMID = 0;
        public static Int16 m_IndexFID = 0;

        public static int m_APProcessID = 0;

        public static APConnect.APEngConnect m_APEOCom = null;
        public static ASCClassLib380.ASCSimulation m_SimEng = null;
        public static APSERVERDLLLib.IAPServerRte m_APServer = null;
        public static string m_APSMOff2OnDebugFilePathName = "";
        private static string m_APEOInpFilePathName = "";
        public static string m_MsgFlagParamName = "";
        public static string m_MsgTextParamName = "";

        public static string m_ConfigDataFilePathName = "";
        public static string m_ConfigLogFilePathName = "";
        /// <summary>
        /// Null until a connection is opened and stored.
        /// </summary>
        public static SqlConnection m_cnCfgDBSQL = null;
        /// <summary>
        /// A separate lock object that exists from startup, because locking on the connection field
        /// itself would throw while it is still null.
        /// </summary>
        public static object m_cnCfgDBSQLLockObject = new object();

        /// <summary>
        /// Two-level lookup: the outer string key selects an inner dictionary, whose own string key
        /// yields an AOLUtils.SimCustomUnits value.
        /// </summary>
        private static Dictionary<string, Dictionary<string, AOLUtils.SimCustomUnits>> m_dicPhysicalTypeUDicSimCustomUnits = new Dictionary<string, Dictionary<string, AOLUtils.SimCustomUnits>>();

        private static object _objLocked = new object();

        /// <summary>
        /// Readonly fixes only the reference; entries can still be added and removed.
        /// </summary>
        public static readonly Dictionary<DateTime, int> m_DicDatetimeOnplot = new Dictionary<DateTime, int>();

        public static int m_NumCnRunInfoUsers = 0;

    }

    /// <summary>
    /// Plain holder with no validation: strings default to null and flags to false until set.
    /// </summary>
    public class RawDataInfo
    {
        private string m_InfoToWrite;
        private bool m_IsPlot;

        private string m_Quality;

        private bool m_StartPoint;

        #region Public Properties
        public string InfoToWrite
        {
            get
            {
                return m_InfoToWrite;
            }

            set
            {
                m_InfoToWrite = value;
            }
        }

        public bool IsPlot
        {
            get
            {
                return m_IsPlot;
            }

            set
            {
                m_IsPlot = value;
            }
        }

        public string Quality
        {
            get
            {
                return m_Quality;
            }

            set
            {
                m_Quality = value;
            }
        }

        public bool StartPoint
        {
            get
            {
                return m_StartPoint;
            }

            set
            {
                m_StartPoint = value;
            }
        }
        #endregion

    }
}
