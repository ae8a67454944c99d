// Stand-in for the RTD add-in, which owns the values: it serves RTD.IRTDMethods on
// net.pipe://localhost/GTOClient and takes values typed on its standard input as "<key> <value>".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using RTD;

namespace RtdAddin
{
    /// <summary>
    /// Serves one shared instance over the pipe and stores typed values by key, keeping a number
    /// parsed in the invariant culture and any other text as a string. A topic is bound to a key,
    /// built from the legacy pair or from the advanced arguments joined by spaces. Each SetValue on
    /// that key queues the value for GetUpdates, which hands over the queue and clears it. All
    /// three dictionaries share the one lock on m_values.
    /// </summary>
    public class RtdAddin : IRTDMethods
    {
        private readonly int m_refreshInterval;
        // topic id -> the session and the key that the topic names
        private readonly Dictionary<int, Tuple<Guid, string>> m_topics = new Dictionary<int, Tuple<Guid, string>>();
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
        private readonly Dictionary<int, object> m_updates = new Dictionary<int, object>();

        public RtdAddin(int refreshInterval) { m_refreshInterval = refreshInterval; }

        static void Main(string[] args)
        {
            RtdAddin addin = new RtdAddin(args.Length > 0 ? int.Parse(args[0]) : 2);
            ServiceHost host = new ServiceHost(addin);
            host.AddServiceEndpoint(typeof(IRTDMethods), new NetNamedPipeBinding(NetNamedPipeSecurityMode.None), "net.pipe://localhost/GTOClient");
            host.Open();
            string line;
            while ((line = Console.ReadLine()?.Trim()) != null)
            {
                int last = line.LastIndexOf(' ');
                string text = line.Substring(last + 1);
                double number;
                if (last > 0)
                    addin.SetValue(line.Remove(last).TrimEnd(),
                        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? (object)number : text);
            }
            host.Close();
        }

        /// <summary>Sets the value of a key and queues it for each topic on that key.</summary>
        public void SetValue(string key, object value)
        {
            lock (m_values)
            {
                m_values[key] = value;
                foreach (int topicId in m_topics.Keys.Where(t => m_topics[t].Item2 == key))
                    m_updates[topicId] = value;
            }
        }

        public void RegisterSession(Guid sessionId)
        {
            Console.WriteLine("RegisterSession " + sessionId);
        }

        public int GetRefreshInterval()
        {
            Console.WriteLine("GetRefreshInterval");
            return m_refreshInterval;
        }

        public object RegisterTopicId(int topicId, string methodNameOrValType, string cusip, Guid sessionId)
        {
            bool hasValue;
            return Register(topicId, methodNameOrValType + " " + cusip, sessionId, out hasValue);
        }

        public object RegisterAdvancedTopicId(int topicId, string options, Array rtdTopics, Guid sessionId, ref bool getNewValues)
        {
            return Register(topicId, string.Join(" ", rtdTopics.Cast<object>()), sessionId, out getNewValues);
        }

        private object Register(int topicId, string key, Guid sessionId, out bool hasValue)
        {
            Console.WriteLine("Register " + topicId + ": " + key);
            lock (m_values)
            {
                m_topics[topicId] = Tuple.Create(sessionId, key);
                object value;
                hasValue = m_values.TryGetValue(key, out value);
                return hasValue ? value : "#N/A";
            }
        }

        public IDictionary<int, object> GetUpdates()
        {
            lock (m_values)
            {
                Console.WriteLine("GetUpdates: " + m_updates.Count);
                Dictionary<int, object> updates = new Dictionary<int, object>(m_updates);
                m_updates.Clear();
                return updates;
            }
        }

        public void UnregisterTopicId(int topicId)
        {
            Console.WriteLine("UnregisterTopicId " + topicId);
            lock (m_values)
            {
                m_topics.Remove(topicId);
                m_updates.Remove(topicId);
            }
        }

        public void ServerTerminate(Guid sessionId)
        {
            Console.WriteLine("ServerTerminate " + sessionId);
            lock (m_values)
                foreach (int topicId in m_topics.Keys.Where(t => m_topics[t].Item1 == sessionId).ToList())
                    UnregisterTopicId(topicId);
        }
    }
}
