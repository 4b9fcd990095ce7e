/*
 * Keeps the registry of clients attached to the configuration process and shuts the process down
 * when none remain. Client state lives in shared ConfigDLLAppContent members. m_dicClient maps a
 * client ID to its TheClient, m_lstClientID lists the same IDs, and m_CurrentOwner names the
 * owning client. Every method except ShutdownCfg reads or changes them under a lock on the
 * CfgCycle type. EndConfigForAClient and NumberOfClients call ShutdownCfg once the dictionary is
 * empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using AOLUtils;
using AOLConfigDLL;
using AOLLocalization;


using RTERTOCOMLib;
namespace AOLConfigDLL
{	
	public class CfgCycle
	{
		/// <summary>
		/// Pings every registered client. If a ping or lookup throws, the client whose key was
		/// being visited is removed from both collections and the scan restarts from the beginning,
		/// so clients already checked are pinged again. m_CurrentOwner is cleared when no remaining
		/// client's OwnerName matches it.
		/// </summary>
		public static string CleanDanglingClient() {
			string xCleanDanglingClient = "";
			lock (typeof(CfgCycle))
			{
				bool bGotClient;
				string sKey = "";
				bool blnReloop;
				do
				{
					blnReloop = false;
					try
					{
						bGotClient = false;
						sKey = "";
						TheClient oClient;
						foreach (string sTempKey in ConfigDLLAppContent.m_lstClientID)
						{
							// The key is recorded before the ping so the catch knows which client
							// failed.
							sKey = sTempKey;
							oClient = ConfigDLLAppContent.m_dicClient[sTempKey];
							oClient.StillALife();
							if (ConfigDLLAppContent.m_CurrentOwner == oClient.OwnerName)
							{
								bGotClient = true;
							}
						}
						if (!bGotClient)
						{
							ConfigDLLAppContent.m_CurrentOwner = "";
						}
					}
					catch
					{
						try
						{
							// Removal runs after the foreach has been left, so m_lstClientID is
							// not changed while it is being enumerated. Each Remove is guarded
							// separately, so a failure in one still lets the other run.
							if (sKey.Length > 0)
							{
								try
								{
									ConfigDLLAppContent.m_dicClient.Remove(sKey);
								}
								catch
								{
								}
								try
								{
									ConfigDLLAppContent.m_lstClientID.Remove(sKey);
								}
								catch
								{
								}
							}
						}
						catch
						{
							// If the cleanup itself throws, the loop ends without restarting.
							break;
						}
						blnReloop = true;
					}
				} while (blnReloop);
				if (xCleanDanglingClient.Length > 0)
				{
					xCleanDanglingClient = xCleanDanglingClient + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
				}
			}
			return xCleanDanglingClient;
		}

		/// <summary>
		/// Shuts down in this order: marks configuration uninitialized, then closes the config
		/// database under its own lock. It then closes the run-info database and, outside SSD mode,
		/// detaches it. Finally it clears the client registry, the project's config object and the
		/// exe agent. It takes no CfgCycle lock itself and is called from inside that lock.
		/// </summary>
		public static string ShutdownCfg() {
			string xShutdownCfg = "";
			string[] arrInfo = new string[5];
			bool bDebug;
			string sFile = "";
			// Starts as true, so if reading SSDLoaded throws, the detach step is skipped.
			bool blnSSDMode = true;
			try
			{
				bDebug = AOLDebug.IsAOLDebug();
				if (bDebug)
				{
					sFile = System.IO.Path.Combine(AppContentBase.AOLXeqDir, "frmCfgWatch.dbg");
				}
				if (bDebug)
				{
					// In debug mode each stage adds a marker to arrInfo, and the markers are
					// written to frmCfgWatch.dbg only after the registry is cleared. An exception
					// before then leaves no file.
					arrInfo[0] = "Form_Unload: EI = 10.";
				}

				ConfigDLLAppContent.Initialized = false;
				if (bDebug)
				{
					arrInfo[1] = "Form_Unload: EI = 20.";
				}
				lock (ConfigDLLAppContent.m_cnCfgDBSQLLockObject)
				{
					ConfigDLLAppContent.CloseCfgDBCn();
				}
				if (bDebug)
				{
					arrInfo[2] = "Form_Unload: EI = 30.";
				}
				try
				{
					blnSSDMode = AppContentBase.theAOLProject.SSDLoaded;
				}
				catch (Exception)
				{
				}

				SQLDBUtils.CloseDBConnection(ref RunInfoDBUtils.m_cnRunInfoDBSQL, false);
				if (blnSSDMode == false)
				{
					bool blnAttached;
					bool blnDetached;
					bool blnDeleted;
					RunInfoDBUtils.DetachRunInfoDBIfAttached(AppContentBase.ProjectPath, AppContentBase.ProjectName, out blnAttached, out blnDetached, out blnDeleted);
				}
				if (bDebug)
				{
					arrInfo[3] = "Form_Unload: EI = 40.";
				}
				ConfigDLLAppContent.m_dicClient.Clear();
				ConfigDLLAppContent.m_lstClientID.Clear();
				if (bDebug)
				{
					arrInfo[4] = "Form_Unload: EI = 50.";
				}
				if (bDebug)
				{
					FileFolderUtils.PutFileContent(sFile, string.Join("\r\n", arrInfo));
				}
				try
				{
					// These last two steps are guarded one by one, so a failure in either reaches
					// neither the outer catch nor the other step.
					AppContentBase.theAOLProject.ClearCfgObject();
				}
				catch (Exception)
				{
				}
				try
				{
					ConfigDLLAppContent.m_CfgExeAgent.EndExe();
				}
				catch
				{
				}
			}
			catch (Exception ex)
			{
				xShutdownCfg = ex.Message + "\r\n" + ex.StackTrace;
			}
			if (xShutdownCfg.Length > 0)
			{
				xShutdownCfg = xShutdownCfg + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
			}
			return xShutdownCfg;
		}

		/// <summary>
		/// Use when inform that a client quit
		/// </summary>
		/// <param name="sClientID"></param>
		/// <returns></returns>
		/// <remarks></remarks>
		public static string EndConfigForAClient(string sClientID) {
			// Clears ownership if this client held it, then removes the client from both
			// collections. When the dictionary becomes empty, the timer is disabled and
			// ShutdownCfg runs, with any throw ignored and its returned text discarded. If the
			// lookup throws, nothing is removed and the message is returned.
			string xEndConfigForAClient = "";
			lock (typeof(CfgCycle))
			{
				try
				{
					if (ConfigDLLAppContent.m_dicClient[sClientID].OwnerName == ConfigDLLAppContent.m_CurrentOwner)
					{
						ConfigDLLAppContent.m_CurrentOwner = "";
					}
					ConfigDLLAppContent.m_dicClient.Remove(sClientID);
					ConfigDLLAppContent.m_lstClientID.Remove(sClientID);
					if (ConfigDLLAppContent.m_dicClient.Count <= 0)
					{
						ConfigDLLAppContent.m_CfgTimerEnabled = false;
						try
						{
							ShutdownCfg();
						}
						catch
						{
						}
					}
				}
				catch (Exception ex)
				{
					xEndConfigForAClient = ex.Message + "\r\n" + ex.StackTrace;
				}
				if (xEndConfigForAClient.Length > 0)
				{
					xEndConfigForAClient = xEndConfigForAClient + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
				}
			}
			return xEndConfigForAClient;
		}

		public static string AddAClient(TheClient xTheClient, string sClientID) {
			string xAddAClient = "";
			lock (typeof(CfgCycle))
			{
				try
				{
					// The dictionary is added to first, so if that Add throws the list is left
					// alone and both keep the same IDs.
					ConfigDLLAppContent.m_dicClient.Add(sClientID, xTheClient);
					ConfigDLLAppContent.m_lstClientID.Add(sClientID);
				}
				catch (Exception ex)
				{
					xAddAClient = ex.Message + "\r\n" + ex.StackTrace;
				}
				if (xAddAClient.Length > 0)
				{
					xAddAClient = xAddAClient + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
				}
			}
			return xAddAClient;
		}

		public static string GetProcInfo(out string sConfig, out string sClients) 
		{
			string xGetProcInfo = "";
			sConfig = "";
			sClients = "";
			lock (typeof(CfgCycle))
			{
				List<string> lstInfo = default(List<string>);
				try
				{
					// sConfig receives this process's m_PID as text.
					sConfig = Convert.ToString(ConfigDLLAppContent.m_PID);
					//The PC Name of config

					sClients = "";
					//The name of PC Name for Clients
					if (ConfigDLLAppContent.m_dicClient.Count > 0)
					{
						lstInfo = new List<string>();
						foreach (TheClient xTheClient in ConfigDLLAppContent.m_dicClient.Values)
						{
							lstInfo.Add("Client name: " + xTheClient.PCName + "   " + "PID: " + xTheClient.PID);
							//Name-value pair for client "Name:" is using info.PCName, info. PID
						}

						// With two clients this yields "Client name: PC1   PID: 100" and "Client
						// name: PC2   PID: 200" joined by AOLConstants.StringSemicolon. With none,
						// sClients stays empty.
						sClients = string.Join(AOLUtils.AOLConstants.StringSemicolon, lstInfo);
					}
				}
				catch (Exception ex)
				{
					xGetProcInfo = ex.Message + "\r\n" + ex.StackTrace;
				}

				if (xGetProcInfo.Length > 0)
				{
					xGetProcInfo = xGetProcInfo + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
				}
			}
			return xGetProcInfo;
		}


		/// <summary>
		/// Return the number of client for a project
		/// </summary>
		/// <param name="bShutDownIfNoClient"></param>
		/// <returns></returns>
		/// <remarks></remarks>
		public static int NumberOfClients(bool bShutDownIfNoClient) 
		{
			// Returns the dictionary count, or -1 if reading it throws. When bShutDownIfNoClient
			// is set and the count is 0, the timer is disabled and ShutdownCfg runs before
			// returning, with any throw from it ignored.
			string xNumberOfClients = "";
			int iNumberOfClients = -1;
			try
			{
				lock (typeof(CfgCycle))
				{
					iNumberOfClients = -1;
					iNumberOfClients = ConfigDLLAppContent.m_dicClient.Count;

					if (bShutDownIfNoClient && iNumberOfClients <= 0)
					{
						try
						{
							ConfigDLLAppContent.m_CfgTimerEnabled = false;
							ShutdownCfg();
						}
						catch
						{
						}
					}
				}
			}
			catch (Exception ex)
			{
				xNumberOfClients = ex.Message + "\r\n" + ex.StackTrace;
			}

			if (xNumberOfClients.Length > 0)
			{
				xNumberOfClients = xNumberOfClients + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
			}
			return iNumberOfClients;
		}

	} // cls
}
