/*
 * Holds one connected client's ID, machine, user, domain, process ID and remote object. OwnerName
 * joins domain, user and machine into the string that is compared with the current owner.
 * StillALife is the liveness probe, and its exception marks the client for removal.
 */
using System;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using AOLUtils;
using AOLConfigDLL;
using AOLLocalization;
namespace AOLConfigDLL
{
	public class TheClient
	{
		private string m_ClientID;
		private string m_PCName;
		private string m_UserID;
		private string m_UserDomain;
		/// <summary>
		/// StillALife calls this object, so if it is unset that call throws.
		/// </summary>
		private AOLClientForConfig m_RemoteClientObj;
		private int m_PID;

		public TheClient()
		{
			m_ClientID = "";
			m_PCName = "";
			m_UserID = "";
			m_UserDomain = "";
		}

		public string ClientID
		{
			get
			{
				return m_ClientID;
			}
			set
			{
				m_ClientID = value;
			}
		}

		public string PCName
		{
			get
			{
				return m_PCName;
			}
			set
			{
				m_PCName = value;
			}
		}
		public string UserID
		{
			get
			{
				return m_UserID;
			}
			set
			{
				m_UserID = value;
			}
		}
		public string UserDomain
		{
			get
			{
				return m_UserDomain;
			}
			set
			{
				m_UserDomain = value;
			}
		}
		public string OwnerName
		{
			get
			{
				// Domain "dom", user "u1" and PC "pc7" give "DOM\U1 ON PC7" with the Windows
				// separator. An empty domain makes Path.Combine return just "U1 ON PC7".
				return (System.IO.Path.Combine(m_UserDomain, (m_UserID + (" " + ("ON" + (" " + m_PCName))))).ToUpper());
			}
		}

		public AOLClientForConfig RemoteClientObj
		{
			get
			{
				return m_RemoteClientObj;
			}
			set
			{
				m_RemoteClientObj = value;
			}
		}
		public int PID
		{
			get
			{
				return m_PID;
			}
			set
			{
				m_PID = value;
			}
		}

		public bool StillALife()
		{
			string xStillALife = "";
			bool bStillAlive = false;
			try
			{
				// The remote reply is overwritten, so any call that returns counts as alive. A
				// failed call is rethrown with the routine appended, which CleanDanglingClient
				// catches to remove the client.
				bStillAlive = m_RemoteClientObj.StillAlife();
				bStillAlive = true;
			}
			catch (Exception ex)
			{
				xStillALife = ex.Message + "\r\n" + ex.StackTrace;
			}
			if (xStillALife.Length > 0)
			{
				xStillALife = xStillALife + "\r\nRoutine=" + System.Reflection.MethodBase.GetCurrentMethod().ReflectedType.Name + "." + System.Reflection.MethodBase.GetCurrentMethod().ToString();
				throw new Exception(xStillALife);
			}
			return bStillAlive;
		}

	}
}
