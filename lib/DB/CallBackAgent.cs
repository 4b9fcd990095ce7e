/*
 * Relays each message to the delegate given at construction, doing nothing when that delegate is
 * null; SendMessageBack is the same call, and its static form skips a null agent. StopTask is a
 * plain property that whoever holds the agent sets and reads.
 */
using System;

namespace AOLUtils
{
    // Hands a task's messages to the client's handler.
    public class CallBackAgent : MarshalByRefObject, ICallBackAgent
    {
        public Action<string> m_OnMessage;
        public bool StopTask { get; set; }

        public CallBackAgent(Action<string> xOnMessage)
        {
            m_OnMessage = xOnMessage;
        }

        public void SendMessage(string sMessage)
        {
            m_OnMessage?.Invoke(sMessage);
        }

        public void SendMessageBack(string sMessage)
        {
            SendMessage(sMessage);
        }

        public static void SendMessageBack(ICallBackAgent xObj, string sMessage)
        {
            if (xObj != null) xObj.SendMessageBack(sMessage);
        }
    }
}
