using System;
using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;
using System.Runtime.InteropServices;
using System.ServiceModel;
using RTD;
using System.Threading;
using System.Windows.Forms;

namespace ExcelRTD
{
    [Guid("3cd935db-b2c0-4ef8-b253-24dc27662cbd"), ComVisible(true)]
    [ProgId("GTO")]
    public class RtdServer : Excel.IRtdServer
    {
        private int m_HeartBeat;
        private Excel.IRTDUpdateEvent m_callback;
        private System.Windows.Forms.Timer m_FormsTimer;
        private IRTDMethods m_RTDMethods;
        private Guid m_SessionId;

        /// <summary>
        /// Connects to the underlying RTD Addin.
        /// </summary>
        private void StartServer()
        {
            // No transport security is used, so the add-in endpoint has to be configured with the
            // same mode or the channel will fail.
            NetNamedPipeBinding binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
            // This raises the largest message the pipe will accept to 655360 bytes, so a large
            // GetUpdates result can still be received.
            binding.MaxReceivedMessageSize = 655360;

            EndpointAddress endpoint = new EndpointAddress("net.pipe://localhost/GTOClient");
            // CreateChannel does not connect yet; pipe errors only appear on the first call, which
            // in ServerStart is RegisterSession.
            m_RTDMethods = ChannelFactory<IRTDMethods>.CreateChannel(binding, endpoint);
        }
        /// <summary>
        /// starts the timer that checks with the RTD addin
        /// if there have been any updates
        /// </summary>
        /// <param name="CallbackObject"></param>
        /// <returns></returns>
        public int ServerStart(Microsoft.Office.Interop.Excel.IRTDUpdateEvent CallbackObject)
        {
            try
            {
                m_callback = CallbackObject;
                this.StartServer();

                if (m_RTDMethods == null)
                {
                    //Heartbeat to 0 indicates exit to Excel
                    Interlocked.CompareExchange(ref m_HeartBeat, 0, 1);
                    return 0;
                }
               

                m_FormsTimer = new System.Windows.Forms.Timer();
                m_FormsTimer.Tick += FormsTimerTick;              
                m_FormsTimer.Interval = 2000;

                //Create the session identifier, and register the client
                m_SessionId = Guid.NewGuid();
                // The session id is sent with every topic registration and with ServerTerminate,
                // so it has to be set before any topic is connected.
                m_RTDMethods.RegisterSession(m_SessionId);
                m_FormsTimer.Start();

                //Heartbeat to 1 indicates connected
                Interlocked.CompareExchange(ref m_HeartBeat, 1, 0);
                return 1;
            }
            catch
            {
                return 0;
            }

        }
        /// <summary>
        /// callback for the WinForms timer. Notify's Excel that
        /// it needs to call RefreshData method
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void FormsTimerTick(object sender, EventArgs e)
        {
            // The timer is stopped for the duration of the tick so that a slow notify or pipe call
            // cannot overlap a second tick.
            m_FormsTimer.Stop();
            //Notify Excel, which will call the RefreshData function
            m_callback.UpdateNotify();
            // The interval comes from the add-in on every tick, in seconds; a return of 3 gives
            // 3000 ms. A lost pipe, or a zero or negative result that the setter refuses, leaves
            // the timer stopped and clears the heartbeat, so Excel ends the server.
            try
            {
                m_FormsTimer.Interval = m_RTDMethods.GetRefreshInterval() * 1000;
                m_FormsTimer.Start();
            }
            catch
            {
                Interlocked.CompareExchange(ref m_HeartBeat, 0, 1);
            }
        }
        /// <summary>
        /// ConnectData gets called when a new topic is requested.
        /// A two element request is registered as a legacy topic; any other request
        /// is passed on to the RTD addin as an advanced topic.
        /// </summary>
        /// <param name="excelGeneratedTopicId">A topic id that uniquely defines a subscription to the refresher.</param>
        /// <param name="rtdTopics">An array of strings.</param>
        /// <param name="GetNewValues">When this is false, Excel is telling the refresher that it is okay to de-register the topic and return null.</param>
        /// <returns></returns>
        public object ConnectData(int excelGeneratedTopicId, ref Array rtdTopics, ref bool GetNewValues)
        {
            try
            {
                if (!IsValidLegacyRequest(rtdTopics))
                {
                    return m_RTDMethods.RegisterAdvancedTopicId(excelGeneratedTopicId, "[]", rtdTopics, 
                        m_SessionId, ref GetNewValues);
                }
                
                // The first element is trimmed and left-padded with zeros to at least eight
                // characters; a longer value is kept as it is. For example "42" becomes
                // "00000042".
                string methodNameOrValType = rtdTopics.GetValue(0).ToString().Trim().PadLeft(8, '0');
                string cusip = rtdTopics.GetValue(1).ToString().Trim();

                object result = m_RTDMethods.RegisterTopicId(excelGeneratedTopicId, methodNameOrValType, cusip, m_SessionId);

                // Legacy topics always ask Excel for new values, whatever Excel passed in.
                GetNewValues = true;

                return result;
            }

            //if the RTD addin process somehow goes away, then theoretically, one can reload the worksheet
            //and when Excel re-connects, the COM Object stuff kicks in, and we re-register
            catch (CommunicationException)
            {
                // A lost pipe sets the heartbeat to 0, so the next Heartbeat call makes Excel
                // terminate the server. Stopping the timer prevents further calls over the dead
                // channel.
                Interlocked.CompareExchange(ref m_HeartBeat, 0, 1);
                m_FormsTimer.Stop();
                return null;
            }
            catch (Exception ex)
            {
                //if anything bigtime goes wrong, we just return the exception message, so that it can
                //be displayed in Excel
                return ex.Message;
            }
        }

        private bool IsValidLegacyRequest(Array strings)
        {
            if (strings.Length < 2)
                return false;

            // With the check above, only a request of exactly two elements counts as legacy; one
            // element or three or more go to the advanced path.
            return strings.Length == 2;
        }
        /// <summary>
        /// RefreshData is called to get refreshed data pushed back up to Excel.
        /// This method returns a 2x n array. The first element contains a list of 
        /// topic ids. The next block of numbers contains the values associated with those topicids.
        /// </summary>
        /// <param name="TopicCount">An out variable that returns the length of the RTDData array.</param>
        /// <returns></returns>
        public Array RefreshData(ref int TopicCount)
        {
            try
            {
                // The results are copied into a local dictionary so that the same set of keys is
                // used both for the count and for filling the array.
                Dictionary<int, object> updates = new Dictionary<int, object>();
                IDictionary<int, object> results = m_RTDMethods.GetUpdates();
                foreach (int currentTopic in results.Keys)
                {
                    updates[currentTopic] = results[currentTopic];
                }

                // When there are no updates TopicCount is left unchanged and a 2x0 array is
                // returned.
                if (updates.Count == 0)
                    return (new object[2,0]);


                //the updates array has two columns. Column one is the topic id
                //column 2 is the value, which can include errors created or formatted in the RTD addin process.
                object[,] updateValues = new object[2, updates.Count];

                int index = 0;
                foreach (int key in updates.Keys)
                {
                    updateValues[0, index] = key;
                    updateValues[1, index] = updates[key];
                    index++;
                }
                TopicCount = updates.Count;
                return updateValues;
            }

            //if the RTD addin process somehow goes away, then theoretically, one can reload the worksheet
            //and when Excel re-connects, the COM Object stuff kicks in, and we re-register
            catch (CommunicationException)
            {
                Interlocked.CompareExchange(ref m_HeartBeat, 0, 1);
                m_FormsTimer.Stop();
                //return an empty array.
                return (new object[2, 0]);
            }

        }
        /// <summary>
        /// DisconnectData is called when Excel does not need updates for this topic
        /// id anymore. This could be because the user deleted a cell, or changed the formula.
        /// </summary>
        /// <param name="TopicID">The unique id of the topic.</param>
        public void DisconnectData(int TopicID)
        {
            try
            {
                m_RTDMethods.UnregisterTopicId(TopicID);

            }
            catch (CommunicationException)
            {
                Interlocked.CompareExchange(ref m_HeartBeat, 0, 1);
                m_FormsTimer.Stop();
            }
        }


        /// <summary>
        /// Heartbeat is called after RefreshData only just before Excel goes to sleep.
        /// If Excel recieves anything that is not 1, it terminates the server. 
        /// </summary>
        /// <returns></returns>
        public int Heartbeat()
        {
            
            // This returns the field without a lock; it is only written through the Interlocked
            // calls above.
            return m_HeartBeat;
        }
        /// <summary>
        /// ServerTerminate is called when Excel terminates the connection
        /// to the local addin. This could be because the Excel document closed,
        /// or because the user had Automatic Updates turned off, and clicked on the RefreshAll
        /// button on the excel toolbar.
        /// </summary>
        public void ServerTerminate()
        {
            try
            {
                m_RTDMethods.ServerTerminate(m_SessionId);
            }
            catch (CommunicationException)
            {
                Interlocked.CompareExchange(ref m_HeartBeat, 0, 1);
                m_FormsTimer.Stop();
            }
            m_FormsTimer.Dispose();
        }
    }
}
