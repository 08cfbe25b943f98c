using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using QuariLor;

namespace Service
{
    public static class DataSynchronizer
    {
        #region Primary Methods
        //
        // BringADServerUpToDate:
        // Brings a hooked AD server up to date using data stored in the database.
        // Also polls Security Logs if exists.
        //

        public static void BringADServerUpToDate(String ServerName, ref IPMap CurrentIPMap, String AgentName, String LocalLoginIP)
        {

            // The start comes from the latest stored event for this server, so a restart resumes
            // where storage left off, limited by the look-back clamp in GetFirstLogTime.
            DateTime FirstLogToGet = DB.GetMostRecentEventTime(ServerName);
            DateTime LastLogToGet = DateTime.Now;
            BringADServerUpToDate(ServerName, ref CurrentIPMap, FirstLogToGet, LastLogToGet, AgentName, LocalLoginIP);
        }

        public static void BringADServerUpToDate(String ServerName, ref IPMap CurrentIPMap, DateTime FirstLogToGet, DateTime LastLogToGet, String AgentName, String LocalLoginIP)
        {
            FirstLogToGet = GetFirstLogTime(FirstLogToGet, LastLogToGet);

            Int32 timerIncrementMinutes = 1;
            DateTime timeToStartNow = FirstLogToGet;
            DateTime timeToEndNow = LastLogToGet;
            // Slices step by one minute from the start; the last slice is clipped to LastLogToGet,
            // so a 2.5-minute window polls 0-1, 1-2, 2-2.5. Because the test is <=, a start equal
            // to LastLogToGet still runs once, as a zero-length slice.
            while (timeToStartNow <= LastLogToGet)
            {
                timeToEndNow = timeToStartNow; // start them at the same time
                timeToEndNow = timeToEndNow.AddMinutes(timerIncrementMinutes); // add specified amount of time
                
                if (timeToEndNow > LastLogToGet) { timeToEndNow = LastLogToGet; } // so we don't look beyond the end of the polling time we were given

                _BringADServerUpToDate_work(ServerName, ref CurrentIPMap, timeToStartNow, timeToEndNow, AgentName, LocalLoginIP);
                
                // then add the time back in for loop increment
                timeToStartNow = timeToStartNow.AddMinutes(timerIncrementMinutes);
            }
        }

        //
        // GetFirstLogTime:
        // For the first log time we don't want it to be the same as the max polling time in the
        // hooked AD DC polling interval function. The time difference prevents pulling the
        // same events more than once.
        //

        public static DateTime GetFirstLogTime(DateTime FirstLogToGet, DateTime LastLogToGet)
        {
            // Max poll length must be set from the MC
            String MaxPollLength = DB.GetSetting("MaxADPollLength");

            Int32 iMaxPollLength = 0;

            // Any setting text other than these exact strings, including null, leaves the window
            // at 0 seconds, so the first log time falls back to LastLogToGet whenever the stored
            // start is earlier.
            if (MaxPollLength == "1 minute") { iMaxPollLength = 60; }
            if (MaxPollLength == "5 minutes") { iMaxPollLength = 300; }
            if (MaxPollLength == "10 minutes") { iMaxPollLength = 600; }
            if (MaxPollLength == "30 minutes") { iMaxPollLength = 1800; }
            if (MaxPollLength == "1 hour") { iMaxPollLength = 3600; }
            if (MaxPollLength == "2 hours") { iMaxPollLength = 7200; }
            if (MaxPollLength == "4 hours") { iMaxPollLength = 14400; }
            if (MaxPollLength == "8 hours") { iMaxPollLength = 28800; }

            DateTime NewFirstLogTime = LastLogToGet;
            TimeSpan NewTimeSpan = new TimeSpan(0, 0, iMaxPollLength);
            NewFirstLogTime = NewFirstLogTime.Subtract(NewTimeSpan);

            // The start is clamped to at most MaxADPollLength before LastLogToGet; e.g. with "1
            // hour" and a last time of 10:00, a stored start of 07:00 becomes 09:00, while 09:30
            // is kept.
            if (NewFirstLogTime > FirstLogToGet) // if the new (wider) max log time is bigger then use it
            {
                FirstLogToGet = NewFirstLogTime; // else fall back on the original min log time
            }

            return FirstLogToGet;
        }

        private static void _BringADServerUpToDate_work(String ServerName, ref IPMap CurrentIPMap, DateTime FirstLogToGet, DateTime LastLogToGet, String AgentName, String LocalLoginIP)
        {
            // Server info is re-read on every slice, so a server removed mid-run stops being
            // polled at the next slice.
            Hashtable ADServerInfo = DB.GetADServerInfo(ServerName, true);

            if (ADServerInfo == null) // if we couldn't pull server info (or it got deleted while we were processing)
            {
                DB.Logging(LoggingSeverity.error, "[2102] - Unable to poll " + ServerName + " up to date. Server info unavailable.");
                return; // exit function
            }

            DB.Logging(LoggingSeverity.information, "[2100] - Polling " + ServerName + " for " + FirstLogToGet.ToString() + " - " + LastLogToGet.ToString());

            List<SFEventRecord> EventRecords = ADPoller.Poll(ServerName, FirstLogToGet, LastLogToGet, LocalLoginIP);
            // An empty slice returns before the map update, storage and forwarding, so sensors
            // receive nothing for that minute.
            if (EventRecords.Count == 0) { return; }

            // update the IP map based on new events
            // do it before creating the new table, to allow user mappings to shine thru!
            CurrentIPMap.UpdateFromEventRecords(EventRecords, ADServerInfo["domain"].ToString());
            
            // just add everything to the db, and the db will look out for duplicates
            EventRecordHandler.Persist(ServerName, EventRecords);
            
            // get all the SF server info
            Hashtable ZenderiaServers = MimeDex.CopyHash(DB.GetAllZenderiaDCs()); // make sure to get a copy - we'll free up the main one, and potentially modify one of ours

            foreach (DictionaryEntry ZenderiaServerEntry in ZenderiaServers)
            {
                Hashtable ThisZenderiaServer = (Hashtable)ZenderiaServerEntry.Value;
                // re-write the data to newly created event log tables - one for each source fire DC
                ThisZenderiaServer["host"].ToString();

                // data_format must parse as a 16-bit integer; anything else throws and ends this
                // slice without reaching later sensors, and the exception propagates to the
                // caller.
                int data_format = Convert.ToInt16(ThisZenderiaServer["data_format"].ToString());
                DCReporter.ReportToSingleDC(ThisZenderiaServer, ADServerInfo["host"].ToString(), ADServerInfo["domain"].ToString(), EventRecords, data_format, AgentName);
                
                ThisZenderiaServer = null;
            }

            ADServerInfo = null;
            EventRecords = null;
            ZenderiaServers = null;
        }

        //
        // BringZenderiaDCUpToDate:
        //

        public static void BringZenderiaDCUpToDate(Hashtable ThisDCServer, string DataFormat, Hashtable AllADServers, String AgentName)
        {
            string ThisDCIP = ThisDCServer["host"].ToString();

            DB.Logging (LoggingSeverity.information, "[2101] - Bringing " + ThisDCIP + " up to date.");
            
            Hashtable AllADServersCopy = MimeDex.CopyHash(AllADServers);

            foreach (DictionaryEntry ADServerEntry in AllADServersCopy)
            {
                Hashtable ADServerInfo = (Hashtable)ADServerEntry.Value;
                // A failure for one directory server is logged and the remaining servers are
                // still sent to this sensor.
                try
                {
                    // get beginning of interval for this source for this dc
                    DateTime FirstEventDateTime = DB.GetBeginningOfReportInterval(ADServerInfo["host"].ToString(), ThisDCIP);
                    // get records for the ad source and send them to the sf server
                    List<SFEventRecord> EventRecords = DB.GetEventRecords(ADServerInfo["host"].ToString(), FirstEventDateTime, DateTime.Now);
                    // send the events to the DC
                    if (EventRecords.Count > 0) // in case something is wrong with db or it just got cleared
                    {
                        // DataFormat is converted per server inside the try, so a non-numeric
                        // value fails (and logs) every server rather than stopping the loop.
                        DCReporter.ReportToSingleDC(ThisDCServer, ADServerInfo["host"].ToString(), ADServerInfo["domain"].ToString(), EventRecords, Convert.ToInt16(DataFormat), AgentName);
                    }
                    EventRecords = null;
                }
                catch (Exception e) { DB.Logging(LoggingSeverity.error, "[2101] - Unable to bring " + ThisDCIP + " up to date from " + ADServerInfo["host"] + ": " + e.Message); }

                ADServerInfo = null;

            }
        }
        #endregion
    }
}
