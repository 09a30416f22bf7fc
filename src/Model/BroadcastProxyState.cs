using PROXY.Enums;
using PROXY.Resources;
using System;
using System.Collections.Generic;

namespace PROXY.Model {
    
    /// <summary>
    /// Represents the current state of the broadcast proxy
    /// </summary>
    public class BroadcastProxyState {

        /// <summary>
        /// Starts at Checking so that the constructor's assignment of NotConfigured counts as a
        /// change and fills Symbol, Style and Description.
        /// </summary>
        private OperationalState m_OperationalState = OperationalState.Checking;        
        private const int MaxRequests = 15;
        /// <summary>
        /// Newest entry first, at most MaxRequests entries.
        /// </summary>
        private readonly List<string> m_RequestsLog;

        public BroadcastProxyState() {
            OperationalState = OperationalState.NotConfigured;            
            m_RequestsLog = new List<string>();
            // GetEntryAssembly can return null, for example under some hosts, in which case
            // Version stays null.
            Version? version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;

            if (version != null) {
                Version = version.ToString();
            }
        }

        /// <summary>
        /// Returns a description of the current state
        /// </summary>
        public string? Description { get; private set; }

        /// <summary>
        /// The version of netman that the broadcast proxy expect to find on the target
        /// </summary>
        public string? TargetNetmanVersion { get; set; }

        /// <summary>
        /// Sets and returns the current operational state
        /// </summary>
        public OperationalState OperationalState {
            get { return m_OperationalState; }
            set {
                // Setting the same state again does nothing, so TargetNetmanVersion keeps its
                // value across repeated assignments.
                if (value != m_OperationalState) {
                    m_OperationalState = value;
                    SetSymbolAndDescription();
                }
            }
        }
        /// <summary>
        /// Returns a style class that reflects the current state
        /// </summary>
        public string? Style { get; private set; }

        /// <summary>
        /// Returns the last request made to the broadcast proxy
        /// </summary>
        public IEnumerable<string> RequestsLog { get { return m_RequestsLog; } }

        /// <summary>
        /// Returns a symbol that reflects the current proxy state
        /// </summary>
        public string? Symbol { get; private set; }

        /// <summary>
        /// Returns the version of the Broadcast proxy
        /// </summary>
        public string? Version { get; }

        /// <summary>
        /// Adds the entry at the front and drops the oldest, so the newest MaxRequests entries stay
        /// in every state.
        /// </summary>
        public void AddRequestLog(string log) {
            while (m_RequestsLog.Count >= MaxRequests) {
                m_RequestsLog.RemoveAt(m_RequestsLog.Count - 1);
            }
            m_RequestsLog.Insert(0, log);
        }        

        /// <summary>
        /// Every state except Working clears TargetNetmanVersion, so it only survives while the
        /// proxy is working.
        /// </summary>
        private void SetSymbolAndDescription() {
            switch (m_OperationalState) {
                case OperationalState.Disabled:
                    Symbol = "fas fa-power-off";
                    Style = "text-muted";
                    Description = CommonResources.OperationalStateDisabled;
                    TargetNetmanVersion = String.Empty;
                    return;
                case OperationalState.NotConfigured:
                    Symbol = "fas fa-exclamation-triangle";
                    Style = "text-warning";
                    Description = CommonResources.OperationalStateNotConfigured;
                    TargetNetmanVersion = String.Empty;
                    return;
                case OperationalState.Checking:
                    Symbol = "fas fa-exclamation-triangle";
                    Style = "text-warning";
                    Description = CommonResources.OperationalStateChecking;
                    TargetNetmanVersion = String.Empty;
                    return;
                case OperationalState.LocalNetmanRunning:
                    Symbol = "fas fa-times-circle";
                    Style = "text-danger";
                    Description = CommonResources.OperationalStateLocalNetmanRunning;
                    TargetNetmanVersion = String.Empty;
                    return;
                case OperationalState.TargetNotReachable:
                    Symbol = "fas fa-times-circle";
                    Style = "text-danger";
                    Description = CommonResources.OperationalStateTargetNotReachable;
                    TargetNetmanVersion = String.Empty;
                    return;
                case OperationalState.Working:
                    Symbol = "fas fa-check-circle";
                    Style = "text-success";
                    Description = CommonResources.OperationalStateWorking;
                    return;
                // Any value not listed here throws, so a new OperationalState member needs its own
                // case.
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
