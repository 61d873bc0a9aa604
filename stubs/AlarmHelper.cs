// Stand-ins for ALARMOBJECTSLib and Velneto.RetailPlatform.AlarmHelper, the alarm service that shows
// an alarm and its buttons to the operator (a server). The stand-in keeps the raised alarms where
// the host can read them (RaisedAlarms, AlarmRaised) and lets the host answer one with a choice,
// which reaches the raising component's AlarmClearedCallback.
using System;
using System.Collections.Generic;
using ALARMOBJECTSLib;

namespace ALARMOBJECTSLib
{
    public enum tagAlarmClass
    {
        EPX_BUSINESS_ERROR
    }
}

namespace Velneto.RetailPlatform.AlarmHelper
{
    /// <summary>
    /// Told when the operator has cleared an alarm, with the choice made.
    /// </summary>
    public interface IAlarmHelperCB
    {
        void AlarmClearedCallback(string alarmId, string alarmChoice);
    }

    /// <summary>
    /// An alarm as the operator sees it.
    /// </summary>
    public class RaisedAlarm
    {
        public string Component;
        public string AlarmId;
        public string[] Choices;
        public tagAlarmClass AlarmClass;
        public string[] VariableNames;
        public object[] VariableData;
        internal AlarmHelper Helper;

        /// <summary>
        /// The value of one of the alarm's variables, or null.
        /// </summary>
        public object Variable(string name)
        {
            int index = VariableNames == null ? -1 : Array.IndexOf(VariableNames, name);
            return index < 0 ? null : VariableData[index];
        }
    }

    public class AlarmHelper
    {
        private static readonly List<RaisedAlarm> s_raised = new List<RaisedAlarm>();

        private string _component;
        private IAlarmHelperCB _callback;

        /// <summary>
        /// Raised on the raising component's thread when an alarm goes up.
        /// </summary>
        public static event Action<RaisedAlarm> AlarmRaised;

        /// <summary>
        /// The alarms that are up, oldest first.
        /// </summary>
        public static RaisedAlarm[] RaisedAlarms
        {
            get
            {
                lock (s_raised)
                {
                    return s_raised.ToArray();
                }
            }
        }

        /// <summary>
        /// The operator's answer: takes the alarm down and tells its component the choice.
        /// </summary>
        public static bool Answer(RaisedAlarm alarm, string choice)
        {
            lock (s_raised)
            {
                if (!s_raised.Remove(alarm))
                {
                    return false;
                }
            }
            if (alarm.Helper._callback != null)
            {
                alarm.Helper._callback.AlarmClearedCallback(alarm.AlarmId, choice);
            }
            return true;
        }

        public void Init(string alarmSource, string workerName, string component, IAlarmHelperCB callback)
        {
            _component = component;
            _callback = callback;
        }

        public void RaiseAlarm(string alarmId, string[] choices, tagAlarmClass alarmClass, string[] variableNames, object[] variableData)
        {
            RaisedAlarm alarm = new RaisedAlarm
            {
                Component = _component,
                AlarmId = alarmId,
                Choices = choices,
                AlarmClass = alarmClass,
                VariableNames = variableNames,
                VariableData = variableData,
                Helper = this
            };
            lock (s_raised)
            {
                s_raised.Add(alarm);
            }
            Action<RaisedAlarm> raised = AlarmRaised;
            if (raised != null)
            {
                raised(alarm);
            }
        }

        /// <summary>
        /// Takes this component's alarm down without an answer.
        /// </summary>
        public void ClearAlarm(string alarmId)
        {
            lock (s_raised)
            {
                s_raised.RemoveAll(alarm => alarm.Helper == this && alarm.AlarmId == alarmId);
            }
        }
    }
}
