/*
 * Polls device parameters on a background thread and publishes each reading through newDataEvent.
 * Start takes the parameter list, SetupScheduling spreads it over a cycle of time slots
 * (listedGroups), and LogThread walks that cycle one slot per Period, calling ReadData for the
 * slot's parameters and raising the event when any reply arrived. A parameter with
 * RetrievalFrequency f sits in every f-th slot, so with Period 1000 it is read every f seconds.
 * Stop and the Period setter end the loop through the shared runLogThread flag; start, stop and
 * scheduling warnings go to the Windows event log when it could be written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Diagnostics;


using CommsLibrary;

namespace WPFLibrary
{
	public class DataLogger
	{
        public enum Products { Null = 0, VerdiUno, VerdiDuo, VerdiV18, Chameleon, ChameleonXR, Harmonics, Ptarmigan, Talisker, PowerMeterOnly }
        EventLog theEventLog = new EventLog();
		/// <summary>
		/// Cleared when the constructor cannot write to the event log; every later WriteEntry call
		/// checks it first.
		/// </summary>
		Boolean eventLogOK = true;
		public IDevice port;
		public bool logThreadRunning = false;
		public bool runLogThread = true;
		/// <summary>
		/// While set, LogTheData reads nothing and idles in 200 ms steps; only a newly started
		/// LogThread clears it.
		/// </summary>
		public bool rereadParams = false;
		public int pauseLog = 0;
		Boolean collectingEnabled = true;

		public bool CollectingEnabled
		{
			get { return collectingEnabled; }
			set { collectingEnabled = value; }
		}								//	GUI control for this property
		string systemID = "Empty";
		public string SystemID
		{
			get { return systemID; }
			set
			{
				systemID = value;
			}
		}
		bool usePowerMeter = false;
		public bool UsePowerMeter
		{
			get { return usePowerMeter; }
			set { usePowerMeter = value; }
		}
		/// <summary>
		/// Sets slot capacity in ScanAhead as 1000 / threshold parameters, so 50 gives 20 per slot;
		/// a value above 1000 gives 0 and leaves every parameter omitted.
		/// </summary>
		int schedulingThreshold = 50;       //  milliseconds
		public int SchedulingThreshold
		{
			get { return schedulingThreshold; }
			set
			{
				if (value > 0) schedulingThreshold = value;
			}
		}
		/// <summary>
		/// Milliseconds given to each slot of listedGroups, measured from the start of that slot's
		/// read.
		/// </summary>
		int period = 1000;
		public int Period
		{
			get { return period; }
			set
			{
				// Waits for the running log thread to end before the new period applies, then
				// restarts with the same parameters if Start was ever called.
				Stop(true);
				period = value;
				if (currentParms != null) Start(currentParms);
			}
		}
		Thread logThread;

		public List<ParameterData> currentParms;
		public delegate void NewDataDelegate(DateTime stamp, List<ParameterData> paramsList);
		public event NewDataDelegate newDataEvent;

		int noOfGroups;
		/// <summary>
		/// One list per slot of the scheduling cycle; built by SetupScheduling and read in order by
		/// LogTheData.
		/// </summary>
		List<ParameterData>[] listedGroups;

		// Public functions

		public DataLogger()
		{
			theEventLog.Source = "LaserLogEventSource";
			try
			{
				Process theProcess = Process.GetCurrentProcess();
				// EventLog event IDs must fit in 0..65535, so the process ID is used as the ID
				// only when in range; otherwise event logging is turned off.
				if ((theProcess.Id > 0) && (theProcess.Id < 65535))
					theEventLog.WriteEntry("Opening DataLogger object.", EventLogEntryType.Information, theProcess.Id, 0);
				else eventLogOK = false; 
			}
			catch (System.Security.SecurityException) { eventLogOK = false; }

			// Affects only the thread creating the logger, not the log thread started later.
			Thread.CurrentThread.CurrentCulture = new CultureInfo("en-GB");


		}

		public void Start(List<ParameterData> parms)
		{
			// Reads port.Connected, so port must be set before Start or Stop whenever event
			// logging is on.
			if (eventLogOK)
				theEventLog.WriteEntry("DataLogger. Start.\r\n" +
					"Port.Connected=" + (port.Connected ? "True" : "False") +
					"collectingEnabled=" + (collectingEnabled ? "True" : "False") +
					"runLogThread=" + (runLogThread ? "True" : "False"),
					EventLogEntryType.Information, Process.GetCurrentProcess().Id, 0);
			currentParms = parms;
			// Must run before the thread starts, because LogTheData iterates listedGroups.
			SetupScheduling();
			logThread = new Thread(new ThreadStart(LogThread));
			logThread.Name = "LogThread";
			runLogThread = true;
			logThread.Start();
		}

		public void Stop(bool waitForThreads)
		{
			if (eventLogOK)
				theEventLog.WriteEntry("DataLogger. Stop.\r\n" +
					"Port.Connected=" + (port.Connected ? "True" : "False") +
					"collectingEnabled=" + (collectingEnabled ? "True" : "False") +
					"runLogThread=" + (runLogThread ? "True" : "False"),
					EventLogEntryType.Information, Process.GetCurrentProcess().Id, 0);
			runLogThread = false;
			if (waitForThreads)
			{
				// Polls once a second until the thread ends; the current-thread check avoids
				// waiting forever when Stop is called from the log thread itself, such as from a
				// newDataEvent handler.
				while ((logThread != null) && logThread.IsAlive && (logThread != Thread.CurrentThread))
				{
					Thread.Sleep(1000);
				}
			}
		}

		// Private functions

		void LogThread()
		{
			logThreadRunning = true;
			currentParms.Sort();

			if (rereadParams)
			{
				rereadParams = false;
			}
			while (runLogThread) LogTheData();

			logThreadRunning = false;
		}

		void LogTheData()
		{
			if (currentParms != null && currentParms.Count > 0)
			{
				// One pass covers the whole cycle, so a full pass takes about noOfGroups * period
				// ms.
				foreach (List<ParameterData> p in listedGroups)
				{
					DateTime startTime = System.DateTime.Now;
					if (runLogThread && (!rereadParams))
					{
						bool dataOK;
            DateTime theTime = System.DateTime.Now;
            dataOK = ReadData(theTime, p);
						if (dataOK && runLogThread && (newDataEvent != null))
						{
							newDataEvent(theTime, p);
						}
					}
					else
					{
						// Stop or a reread request abandons the rest of the cycle; the next pass
						// starts again at slot 0.
						Thread.Sleep(200);
						break;
					}
					TimeSpan delta = System.DateTime.Now - startTime;
					int logTime = (int)delta.TotalMilliseconds;
					// A slot that took longer than period is followed at once by the next, with no
					// catch-up.
					if (logTime <= period) Thread.Sleep(period - logTime);
				}
			}
		}

		/// <summary>
		/// Returns true when at least one parameter in the group got a reply; parameters whose
		/// device is missing or closed, or all of them while collecting is disabled, keep their
		/// previous Text and TimeStamp.
		/// </summary>
		bool ReadData(DateTime theTime, List<ParameterData> parameters)
		{
			bool dataOK = false;
			int type = 0;
			string theReply;
			foreach (ParameterData parm in parameters)
			{
				if (!runLogThread || rereadParams)
				{
					break;
				}
				else
				{
					type = (int)parm.DeviceType;
					if (parm.DeviceFound && Devices.DeviceArray[type][parm.DeviceInstance].IsOpen && CollectingEnabled)
					{
						if (Devices.DeviceArray[type][parm.DeviceInstance].GetParam(parm.FunctionPrefix + parm.Function, out theReply))
						{
							string theData = theReply.TrimEnd(new char[] { '\r', '\n' });
							parm.Text = theData;
							parm.TimeStamp = theTime;
							dataOK = true;
						}
					}
				}
			}
			return dataOK;
		}

		void SetupScheduling()
		{

			if (currentParms.Count == 0) return;                   //  nothing to do
			List<int> freqs = new List<int>();
			List<ParameterData> omittedParms = new List<ParameterData>();

			List<ParameterData> sortedParms = new List<ParameterData>(currentParms);
			noOfGroups = 1;

			//  sort into ascending order of RetrievalFrequency
			sortedParms.Sort(new Comparison<ParameterData>(
				(p1, p2) => p1.RetrievalFrequency.CompareTo(p2.RetrievalFrequency)));

			//  number of interrogation intervals needed - based on LCM of all the retrieval frequencies
			freqs = SortFreqs(sortedParms);
			// Frequencies 2 and 3 give 6 slots: a frequency-2 parameter fills slots 0, 2, 4 and a
			// frequency-3 one fills 0 and 3.
			noOfGroups = GetNaturalPeriod(freqs);

			//  if the natural period is large (i.e. coprime frequencies) retry using only the even frequencies
			if (noOfGroups >= 120)
			{
				List<int> freqsCopy = new List<int>(freqs);
				foreach (int i in freqsCopy)
				{
					if (i % 2 != 0) freqs.Remove(i);
				}
				if (freqs.Count > 0) noOfGroups = GetNaturalPeriod(freqs);
			}

			//  create the basic interrogation loop
			listedGroups = new List<ParameterData>[noOfGroups];
			for (int i = 0; i < noOfGroups; i++)
			{
				listedGroups[i] = new List<ParameterData>();
			}

			//  starting at first, scan through the structure adding an instance (interval).
			//  Multiple instances of a parameter are retrieved at periods spaced the parameter's retrieval frequency.
			//  Terminate when the list is full to our limit (interval addition period) or loop completes.

			//  start by adding parameters with the smallest retrieval frequency value (most rapid repetition rate)
			foreach (ParameterData param in sortedParms)
			{
				// All parameters are tried at offset 0, fastest first, so slower ones are pushed
				// out when slot 0 and its repeats fill.
				if (ScanAhead(listedGroups, param, 0))
				{
					AddParameterToGroupArray(listedGroups, param, 0);
				}
				else omittedParms.Add(param);
			}

			//  refill the array with any parms that were omitted in previous pass
			List<ParameterData> omcopy = new List<ParameterData>(omittedParms);
			foreach (ParameterData param in omittedParms)
			{
				// Retry each omitted parameter at every offset below its frequency, so it lands in
				// the first slot run where every visited slot has room. A frequency of 1 gives only
				// offset 0.
				for (int i = 0; i < param.RetrievalFrequency; i++)
				{
					if (ScanAhead(listedGroups, param, i))
					{
						AddParameterToGroupArray(listedGroups, param, i);
						omcopy.Remove(param);
						break;
					}
				}
			}
			// Parameters still unplaced are never read; only their count is logged.
			if (omcopy.Count > 0)
			{
				if (eventLogOK)
					theEventLog.WriteEntry("DataLogger. SetupScheduling. " + omcopy.Count.ToString() +
						" parameters were omitted from the logging sequence.",
						EventLogEntryType.Warning, Process.GetCurrentProcess().Id, 0);
			}
		}

		List<int> SortFreqs(List<ParameterData> paramsList)
		{
			List<int> freqs = new List<int>();
			foreach (ParameterData param in paramsList)
			{
				// Duplicates are dropped so repeated frequencies do not feed the LCM twice.
				if (!freqs.Contains((int)param.RetrievalFrequency)) freqs.Add((int)param.RetrievalFrequency);
			}
			freqs.Sort();
			return freqs;
		}

		int GetNaturalPeriod(List<int> freqs)
		{
			// A single frequency is its own cycle length, since LCM needs two or more values.
			if (freqs.Count == 1) return freqs[0]; else return LCM(freqs);
		}

		public static int LCM(IList<int> numbers)
		{
			if (numbers.Count < 2) throw new ArgumentException("you must pass two or more numbers");
			return LCM(numbers, 0);
		}
		public static int LCM(params int[] numbers) { return LCM((IList<int>)numbers); }

		/// <summary>
		/// Folds from the right: for 2, 3, 4 it computes LCM(2, LCM(3, 4)) = LCM(2, 12) = 12.
		/// </summary>
		static int LCM(IList<int> numbers, int i)
		{
			if (i + 2 == numbers.Count)
			{
				return LCM(numbers[i], numbers[i + 1]);
			}
			return LCM(numbers[i], LCM(numbers, i + 1));
		}
		public static int LCM(int a, int b)
		{
			// For 4 and 6 this is 24 / 2 = 12.
			return a * b / GCD(a, b);
		}

		public static int GCD(int a, int b)
		{
			// Euclid's algorithm: GCD(12, 18) passes through (18, 12), (12, 6), (6, 0) and returns
			// 6.
			while (b != 0)
			{
				int c = b;
				b = a % b;
				a = c;
			}
			return a;
		}

		/// <summary>
		/// Checks every slot the parameter would occupy (startIndex, +f, +2f, ...) and fails if any
		/// is at capacity; an offset past the last slot fails at once.
		/// </summary>
		bool ScanAhead(List<ParameterData>[] theGroups, ParameterData theParam, int startIndex)
		{
			bool result = true;
			bool done = false;
			int groupIdx = startIndex;
			if (startIndex > (theGroups.Length - 1)) return false;
			while (!done)
			{
				if (listedGroups[groupIdx].Count >= (1000 / schedulingThreshold))
				{
					result = false;
					done = true;
				}
				groupIdx += (int)theParam.RetrievalFrequency;
				if (groupIdx > (theGroups.Length - 1)) done = true;
			}
			return result;
		}

		/// <summary>
		/// Fills the same slots ScanAhead checked, so call it only after ScanAhead returned true
		/// for this offset.
		/// </summary>
		void AddParameterToGroupArray(List<ParameterData>[] theGroups, ParameterData theParam, int startIndex)
		{
			bool done = false;
			int groupIdx = startIndex;
			while (!done)
			{
				listedGroups[groupIdx].Add(theParam);
				groupIdx += (int)theParam.RetrievalFrequency;
				if (groupIdx > (theGroups.Length - 1)) done = true;
			}
		}
	}
}
