/*
 * Decides whether a module's debug logging is on, and starts its logger the first time it turns
 * on. Four sources are combined: the start-up flag, a file flag named after the assembly in the
 * debug folder, the folder's ALL flag, and an optional host callback polled through
 * SOLNOTECPolling. Set the callbacks, including alsoOn, before calling Start; Start wires the
 * flags and the poll, and every change goes through OnFlagChanged under SwitchLock. Dispose raises
 * Stopping first so that late callbacks return early, then tears down the flags, the poll and the
 * logger.
 */
using System;
using System.Reflection;
using Crestron.SimplSharp;
using SOLNOTEC.Support;

namespace SOLNOTEC.License
{
    public class SOLNOTECDebugSwitch : IDisposable
    {
        private SOLNOTECLogger			_Logger = new SOLNOTECLogger();
        public Action<bool>			onChanged;
        public Action<string, Exception>	onException;
        public Action<string>		onConsole;

        // Asked in addition to the debug flags whether logging is on.
        public Func<bool>			alsoOn;

        public SOLNOTECLogger Logger
        {
            get { return _Logger; }
            private set { _Logger = value; }
        }

        private bool		_isOn = false;
        public bool isOn
        {
            get { return _isOn; }
            private set { _isOn = value; }
        }

        // The module's own version, read from its embedded Version.cs at start.
        private string		_driverVersion = "/VERSION (?)/";
        public string driverVersion
        {
            get { return _driverVersion; }
            private set { _driverVersion = value; }
        }

        private Assembly		Assembly;
        private string		Module;
        /// <summary>
        /// When this is true, OnFlagChanged always asks for logging on, so a switch that starts on
        /// never turns off.
        /// </summary>
        private bool		AtStart;

        private SOLNOTECFileFlag	LogFile;
        private SOLNOTECFileFlag	DebugFile;
        private SOLNOTECPolling	AlsoOnPoll;
        private bool		AlsoOnValue = false;
        private bool		Stopping = false;
        /// <summary>
        /// Makes reading isOn and changing it one step, since the file flags and the poll can call
        /// in separately.
        /// </summary>
        private readonly object	SwitchLock = new object();

        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
        {
            Assembly = assembly;
            Module = module;
            AtStart = atStart;
            // The logger is started here, before Start, when logging is wanted from the beginning.
            isOn = atStart;
            if (isOn)
                startLogger();
        }

        public void Start()
        {
            string	name = Assembly.GetName().Name;
            // An empty result, meaning no embedded version was found, falls back to the
            // placeholder so console lines still show a version slot.
            driverVersion = SOLNOTECLicenseFiles.driverVersion(Assembly);
            if (driverVersion == string.Empty)
                driverVersion = "/VERSION (?)/";
            onConsole?.Invoke("Started debug and logger switch for/" + name);
            if (AtStart)
                CrestronConsole.PrintLine(Module + ":" + driverVersion + " Debug/Log enabled started at startup/");

            LogFile = new SOLNOTECFileFlag(SOLNOTECLicensePaths.cDebug, name);
            // The first flag turns on this module only. The second uses cAll and turns on every
            // module that watches the same folder.
            DebugFile = new SOLNOTECFileFlag(SOLNOTECLicensePaths.cDebug, SOLNOTECLicensePaths.cAll);
            foreach (SOLNOTECFileFlag Flag in new[] { LogFile, DebugFile })
            {
                // Handlers are attached before Start, so a flag's first change is reported.
                Flag.onException = OnException;
                Flag.onChanged = OnFlagChanged;
                Flag.Start();
            }

            // Without a host callback no poll is created, and AlsoOnValue stays false.
            if (alsoOn == null)
                return;

            AlsoOnPoll = new SOLNOTECPolling();
            AlsoOnPoll.lowPriority = false;
            AlsoOnPoll.onException = OnPollException;
            AlsoOnPoll.onTimedout = pollAlsoOn;
            AlsoOnPoll.Start(30);
            // Reads the host once now, so its value counts without waiting for the first poll.
            pollAlsoOn();
        }

        private void pollAlsoOn()
        {
            if (Stopping)
                return;
            bool	value = false;
            try
            {
                // A throwing callback is reported and counts as off.
                value = alsoOn?.Invoke() ?? false;
            }
            catch (Exception exception)
            {
                onException?.Invoke("The host debug switch failed", exception);
            }
            // Only a change of value triggers a re-evaluation, so a steady host value costs
            // nothing beyond the call.
            if (value == AlsoOnValue)
                return;
            AlsoOnValue = value;
            OnFlagChanged();
        }

        public void Log(string message)
        {
            Logger.Log(message);
        }

        private void OnFlagChanged()
        {
            onConsole?.Invoke("Changed debugging for switch");
            if (Stopping)
                return;

            bool	requested;
            lock (SwitchLock)
            {
                // Flags not yet created by Start count as unset.
                requested = AtStart || AlsoOnValue || ((LogFile?.isSet ?? false) || (DebugFile?.isSet ?? false));
                if (requested == isOn)
                    return;

                CrestronConsole.PrintLine(Module + ":" + driverVersion + " Debug/Log enabled by file/" + (requested ? "started" : "stopped"));
                isOn = requested;
                if (requested)
                    startLogger();
            }
            // Called outside the lock, so a handler that reads isOn or calls back in does not
            // block other sources.
            onChanged?.Invoke(requested);
        }

        private void startLogger()
        {
            Logger.Start();
            // A handler already set on the logger is kept. Otherwise log lines are printed to the
            // console, prefixed with the module name.
            if (Logger.displayMessage == null)
                Logger.displayMessage = OnDisplayLogMessage;
        }

        private void OnException(string message, Exception exception)
        {
            onException?.Invoke(message, exception);
        }

        public void Dispose()
        {
            onConsole?.Invoke("Disposing debug switch.");
            // Set first so that poll and flag callbacks arriving during teardown return early.
            // Switching off changes only isOn; the logger is stopped here.
            Stopping = true;
            AlsoOnPoll?.Dispose();
            LogFile?.Dispose();
            DebugFile?.Dispose();
            Logger?.Stop();
        }

        private void OnFlagChanged(bool set)
        {
            // The flag's new value is ignored, and all sources are read again, so any one source
            // being set keeps logging on.
            OnFlagChanged();
        }

        private void OnPollException(string message, Exception exception)
        {
            onException?.Invoke(message, exception);
        }

        private void OnDisplayLogMessage(string message)
        {
            CrestronConsole.PrintLine(Module + ":" + message);
        }
    }
}
