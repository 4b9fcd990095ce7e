/*
 * Maps a server name to its configured CIMIO device by comparing resolved IP addresses.
 * CIMIODeviceGroup caches CIMIODevice entries in a VB Collection keyed by device name. The lookup
 * resolves the server's IP, calls RefreshCollection to rebuild the cache when the device list's
 * timestamp is newer, then scans the cache for that IP. Both methods return an empty string on
 * success, or an error message with a Routine= suffix.
 */
using System;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using AOLUtils;
using AOLConfigDLL;
using AOLLocalization;

namespace AOLConfigDLL
{
	public class CIMIODevice
	{
		public string m_DeviceName;
		public string m_ServerName;
		/// <summary>
		/// Filled by resolving m_ServerName during RefreshCollection, and lookups match on this
		/// rather than on the name.
		/// </summary>
		public string m_ServerIPAddress;


	}
	public class CIMIODeviceGroup
	{
		/// <summary>
		/// Entries are keyed by m_DeviceName and indexed from 1, as VB Collections are.
		/// </summary>
		private Microsoft.VisualBasic.Collection m_dicCIMIODevice;

		public CIMIODeviceGroup()
		{
			m_dicCIMIODevice = new Microsoft.VisualBasic.Collection();
		}

		public string GetCIMIODeviceNameByServerName(string sServerName, out string sCIMIODevice)
		{
			string xGetCIMIODeviceNameByServerName = "";
			sCIMIODevice = "";
			string sServerIPAdd = string.Empty;
			try
			{
				xGetCIMIODeviceNameByServerName = AOLUtils.NetUtils.GetIPAddressByServerName(sServerName, out sServerIPAdd);
				// Continues only when the IP was resolved; a resolution error is returned as is
				// and sCIMIODevice stays empty.
				if (xGetCIMIODeviceNameByServerName == "")
				{
					xGetCIMIODeviceNameByServerName = RefreshCollection();
					if (xGetCIMIODeviceNameByServerName == "")
					{
						var withBlock = this;
						CIMIODevice xCIMIODevice;
						bool bFound = false;

						int i;
						int loopTo = withBlock.m_dicCIMIODevice.Count;
						// This is an exact string match on IP addresses, and the first match wins,
						// so two devices on one server yield the earlier one in collection order.
						for (i = 1; i <= loopTo; i++)
						{
							xCIMIODevice = (CIMIODevice)m_dicCIMIODevice[i];
							if (sServerIPAdd == xCIMIODevice.m_ServerIPAddress)
							{
								sCIMIODevice = xCIMIODevice.m_DeviceName;
								bFound = true;
								break;
							}
						} // i
						if (!bFound)
						{
							xGetCIMIODeviceNameByServerName = string.Format(AOLLocalization.Properties.Resources.ThereIsNoCIMIODeviceDefinedInCimio_logical_devicesDefForServer, sServerName);
						}
					}
				}
			}
			catch (Exception ex)
			{
				xGetCIMIODeviceNameByServerName = ex.Message + "\r\n" + ex.StackTrace;
			}

			if (xGetCIMIODeviceNameByServerName.Length > 0)
			{
				xGetCIMIODeviceNameByServerName = xGetCIMIODeviceNameByServerName + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
			}
			return xGetCIMIODeviceNameByServerName;
		}
		public string RefreshCollection()
		{
			string xRefreshCollection = "";
			string sCIMIODevice = string.Empty;
			try
			{
				short lTimeStampIndex;
				double dTimeStamp;
				int i;

				lTimeStampIndex = AOLSystemHelper.GetCfgTimeStampIndex("Device_List");
				dTimeStamp = AOLSystemHelper.GetCfgClientTimeStampByIndex(lTimeStampIndex);

				// The stored timestamp is passed by ref. The shared m_arrDeviceInfo then holds one
				// column per device, with device names in row 0 and server names in row 1.
				xRefreshCollection = AppUtils.GetAllCIMIODeviceFromLocalMachine(ref dTimeStamp, ref ConfigDLLAppContent.m_arrDeviceInfo);
				// The cache is rebuilt only when the returned timestamp is newer than the stored
				// one, so an unchanged device list keeps the current entries.
				if (xRefreshCollection == "" && dTimeStamp > AOLSystemHelper.GetCfgClientTimeStampByIndex(lTimeStampIndex))
				{
					CollectionUtils.ClearMyCol(m_dicCIMIODevice);


					CIMIODevice xCIMIODevice;

					for (i = 0; i < ConfigDLLAppContent.m_arrDeviceInfo.GetLength(1); i++)
					{
						sCIMIODevice = ConfigDLLAppContent.m_arrDeviceInfo[0, i].ToUpper().Trim();
						// The name is trimmed and uppercased only for this test, so " none " is
						// skipped while the stored name keeps its own case.
						if (sCIMIODevice != "" && sCIMIODevice != "NONE")
						{
							//Skip NULL
							xCIMIODevice = new CIMIODevice();
							xCIMIODevice.m_DeviceName = ConfigDLLAppContent.m_arrDeviceInfo[0, i];
							xCIMIODevice.m_ServerName = ConfigDLLAppContent.m_arrDeviceInfo[1, i];
							xRefreshCollection = AOLUtils.NetUtils.GetIPAddressByServerName(xCIMIODevice.m_ServerName, out xCIMIODevice.m_ServerIPAddress);
							if (xRefreshCollection != "")
							{
								// The first unresolved server stops the rebuild. Entries added so
								// far stay, and the timestamp is not saved, so the next call
								// rebuilds again.
								break;
							}
							// A device name already used as a key makes Add throw, and the catch
							// returns that message without saving the timestamp.
							m_dicCIMIODevice.Add(xCIMIODevice, xCIMIODevice.m_DeviceName);

						}
					}
					if (xRefreshCollection == "")
					{
						AOLSystemHelper.SetCfgClientTimeStampByIndex(lTimeStampIndex, dTimeStamp);
					}
				}
			}
			catch (Exception ex)
			{
				xRefreshCollection = ex.Message + "\r\n" + ex.StackTrace;
			}

			if (xRefreshCollection.Length > 0)
			{
				xRefreshCollection = xRefreshCollection + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
			}
			return xRefreshCollection;
		}
	}
}
