/*
 * Runs duplicate matching against a set of per-project engines that are built from application
 * settings and kept in static dictionaries shared by every instance. Init reads each string
 * setting, splits it into a project name plus key/value options, and starts one engine per
 * project. MatchAndInsert and MatchAndInsertSync look up the engine and count how many returned
 * matches score as strong or ordinary duplicates. They write those counts to the project's result
 * table and then use the Cache option to decide whether the incoming values are added to the
 * engine's cache table. ReInit disposes the engines and rebuilds both dictionaries through Init.
 */
using System;
using System.Collections.Generic;
using SampleServiceNamespace;
using dataladder.Data;
using DataMatch.DataStorage;
using log4net;

namespace SampleWebService
{
    public class ApiWebService : IDmeApiWebService
    {
        /// <summary>
        /// Settings strings hold key=value pairs separated by ';', for example "ProjectName = P1;
        /// ResultTable = T1; Cache=None".
        /// </summary>
        private const char _settingSeparator = ';';
        private const char _settingSeparatorEquals = '=';
        /// <summary>
        /// Matched with Contains rather than equality, so any key that includes this text names the
        /// project.
        /// </summary>
        private const string _projectNameToken = "ProjectName";
        private const string _resultTableToken = "ResultTable";
        private const string _cacheOptionsToken = "Cache";

        private static readonly ILog Log = log4net.LogManager.GetLogger("ServiceLogger");
        /// <summary>
        /// Maps a project name to its engine. Init fills it and ReInit replaces it wholesale;
        /// because it is static, every service instance sees the same engines.
        /// </summary>
        private static Dictionary<string, EngineWrapper> startedEngines = new Dictionary<string, EngineWrapper>();
        /// <summary>
        /// Maps a project name to the remaining options from its settings string, such as
        /// ResultTable and Cache.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> _settingsMain = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Passed to FindMatches as the count argument with every match request.
        /// </summary>
        private static int _records = 10;
        /// <summary>
        /// Match scores are compared in percent, so these become 95 and 80; the low value is also
        /// the engine threshold set in Init.
        /// </summary>
        private static double _highThreshold = 0.95, _lowThreshold = 0.8;


        public ApiWebService()
        {
        }
        /// <summary>
        /// Runs once before the type is first used, so the engines exist before any operation is
        /// served.
        /// </summary>
        static ApiWebService()
        {
            new ApiWebService().Init();
        }

        /// <summary>
        /// Only string-valued settings are considered, and a string without a ProjectName pair is
        /// skipped. A project that is already in a dictionary keeps its first engine and options,
        /// so a second setting naming the same project adds nothing.
        /// </summary>
        public void Init()
        {
            foreach (System.Configuration.SettingsProperty prop in Properties.Settings.Default.Properties)
            {
                object val = Properties.Settings.Default[prop.Name];

                string rawString = val as string;
                // Non-string settings, such as the boolean cache flag, are not project
                // definitions.
                if (rawString == null)
                    continue;

                string projName;
                Dictionary<string, string> settings;
                if (TryExtractInstanceSettingsFromString(rawString, out projName, out settings))
                {
                    if (!startedEngines.ContainsKey(projName))
                    {
                        // Each engine gets the shared data path and the cache-table flag, and it
                        // starts with a floating threshold at the low level.
                        EngineWrapper engineWrapper = new EngineWrapper(projName, false, false, Properties.Settings.Default.DataPath,"",false, false);
                        engineWrapper.UseCacheTable = Properties.Settings.Default.UseCashedTable;
                        engineWrapper.FloatThreshold = true;
                        engineWrapper.SetThreshold(_lowThreshold);
                        startedEngines.Add(projName, engineWrapper);
                    }
                    if (!_settingsMain.ContainsKey(projName) && settings != null)
                    {
                        _settingsMain.Add(projName, settings);
                    }
                }
            }
        }
        /// <summary>
        /// Splits rawstring on ';' and then each part on '='; a part with no '=' or with more than
        /// one is ignored. Keys containing ProjectName set projName, with a later one overwriting,
        /// and make the result true. Other keys are trimmed and stored, and the first value is kept
        /// when a key repeats. Example: "ProjectName = P1; ResultTable = T1; Cache=None; x" gives
        /// projName "P1", settings {ResultTable: T1, Cache: None} and true.
        /// </summary>
        private bool TryExtractInstanceSettingsFromString(string rawstring, out string projName, out Dictionary<string, string> settings)
        {
            bool res = false;
            settings = new Dictionary<string, string>();
            projName = "";
            string[] parts = rawstring.Split(new char[] { _settingSeparator });
            foreach (string s in parts)
            {
                string[] pair = s.Split(new char[] { _settingSeparatorEquals });
                if (pair.Length != 2)
                    continue;
                if (pair[0].Contains(_projectNameToken))
                {
                    projName = pair[1].Trim();
                    res = true;
                    continue;
                }
                if (!settings.ContainsKey(pair[0].Trim()))
                    settings.Add(pair[0].Trim(), pair[1].Trim());
            }
            return res;
        }
        /// <summary>
        /// Every outcome, including failures, goes only to the log. The steps run in a fixed order:
        /// match, count, update the result table, then optionally cache. A missing setting or a
        /// failed update stops the run before caching.
        /// </summary>
        public void MatchAndInsert(string projName,long id, string[] values)
        {
            Log.Info($"MatchAndInsert(..) has got values:{string.Join(", ", values)} with PK={id} for '{projName}'");
            EngineWrapper _startedEngine;
            if(!startedEngines.TryGetValue(projName,out _startedEngine))
            {
                Log.Info($"Can't find a started engine for '{projName}'");
                return;
            }
            int strongDups = 0, otherDups = 0;
            // Serializes all work for this project, so matching, the result update and the cache
            // insert do not interleave with another call on the same engine.
            lock (_startedEngine.Lock)
            {
                try
                {
                    // Column 2 of the returned table is read as each match's score in percent.
                    InMemoryTable res = _startedEngine.FindMatches(values, _records, true);
                    for (int i = 0; i < res.RecordCount; i++)
                    {
                        object probValue = res.GetData(2, i);
                        // The value -1 marks a score that is neither a double nor a string, and
                        // such rows are not counted. double.TryParse sets prob to 0 on failure, so
                        // an unparseable string counts as a zero score and falls below both
                        // thresholds.
                        double prob = -1;
                        if (probValue is double probNumber)
                            prob = probNumber;
                        if(probValue is string probText)
                        {
                            double.TryParse(probText, out prob);
                        }
                        if(prob>=0)
                        {
                            // The comparisons are strict: a score of 97 is strong and 90 is an
                            // ordinary duplicate. A score of exactly 95 counts as ordinary, and
                            // exactly 80 counts as neither.
                            if (prob > _highThreshold * 100)
                                strongDups++;
                            else
                                if (prob > _lowThreshold * 100)
                                otherDups++;
                        }
                    }

                    if(!_settingsMain.ContainsKey(projName))
                    {
                        Log.Info($"Can't find the settings for project '{projName}' ");
                        return;
                    }
                    Dictionary<string, string> settings = _settingsMain[projName];

                    if(!settings.ContainsKey(_resultTableToken))
                    {
                        Log.Info($"Can't find ResultTable definition in the settings of '{projName}'");
                        return;
                    }
                    string errMsg=String.Empty;
                    // Writes the two counts for row id into the table named by ResultTable; on
                    // failure, errMsg receives the engine's reason.
                    bool resUpdate = _startedEngine.UpdateRecord(_settingsMain[projName][_resultTableToken], id, strongDups, otherDups, ref errMsg);
                    if (!resUpdate)
                    {
                        Log.Info($"Error happehed while update record in result table: {errMsg}");
                        return;
                    }
                    Log.Info($"Results '{projName}' are updated PK={id} strong={strongDups} duplicates={otherDups} ");
                    
                    // With no Cache setting, the default None applies and nothing is cached.
                    CacheOptions cachedResult = CacheOptions.None;

                    
                    if (settings.ContainsKey(_cacheOptionsToken))
                    {
                        // Enum.TryParse here is case-sensitive and also accepts numeric text, so
                        // "2" selects ExceptDuplicates.
                        if (!Enum.TryParse<CacheOptions>(settings[_cacheOptionsToken], out cachedResult))
                        {
                            Log.Info($"Unknown a 'CashedOptions' definition value in the settings of '{projName}'");
                            return;
                        }
                    }
                    bool cacheResult = false;
                    // Example: with ExceptStrongDuplicates, counts of strong=0 and other=3 still
                    // cache the values, while strong=1 does not.
                    switch(cachedResult)
                    {
                        case CacheOptions.Allways: cacheResult = true; break;
                        case CacheOptions.ExceptStrongDuplicates: if (strongDups == 0) cacheResult = true; break;
                        case CacheOptions.ExceptDuplicates: if (otherDups == 0 && strongDups==0) cacheResult = true; break;
                        default:
                        case CacheOptions.None: cacheResult = false; break;
                    }
                    if(cacheResult == false)
                    {
                        Log.Info($"Values was not inserted in API cache table of '{projName}' through {cachedResult.ToString()}");
                        return;
                    }

                    _startedEngine.AddToCacheTableRecord(values);
                    Log.Info($"Values was inserted in API cache table of '{projName}'");


                }
                catch (Exception ex)
                {
                    // Exceptions are logged and not rethrown, and the lock is released as the
                    // method returns.
                    Log.Error($"Exception happens MatchAndInsert(..) values={string.Join(", ", values)} PK={id} with '{projName}':{ex.Message}");
                }
            }
        }
        /// <summary>
        /// Follows the same flow as MatchAndInsert but reports its outcome in the returned string.
        /// The message starts as "Matching &lt;values&gt;. " and becomes "Matching ok." once
        /// FindMatches returns. Later problems are appended to it, while an update failure replaces
        /// the whole message.
        /// </summary>
        public string MatchAndInsertSync(string projName, long id, string[] values)
        {
            string errMsg = $"Matching {string.Join(", ", values)}. ";
            EngineWrapper _startedEngine;
            if (!startedEngines.TryGetValue(projName, out _startedEngine))
            {
                errMsg += "Not loaded. ";
                return errMsg;
            }
            int strongDups = 0, otherDups = 0;
            lock (_startedEngine.Lock)
            {
                try
                {
                    InMemoryTable res = _startedEngine.FindMatches(values, _records, true);
                    // Reset only after matching succeeds, so an exception from FindMatches leaves
                    // the original prefix in front of the exception text.
                    errMsg = "Matching ok.";
                    for (int i = 0; i < res.RecordCount; i++)
                    {
                        object probValue = res.GetData(2, i);
                        double prob = -1;
                        if (probValue is double probNumber)
                            prob = probNumber;
                        if (probValue is string probText)
                        {
                            double.TryParse(probText, out prob);
                        }
                        if (prob >= 0)
                        {
                            if (prob > _highThreshold * 100)
                                strongDups++;
                            else
                                if (prob > _lowThreshold * 100)
                                otherDups++;
                        }
                    }

                    if (!_settingsMain.ContainsKey(projName))
                    {
                        errMsg += $"Can't find the settings for project '{projName}'. ";
                        return errMsg;
                    }
                    Dictionary<string, string> settings = _settingsMain[projName];

                    if (!settings.ContainsKey(_resultTableToken))
                    {
                        errMsg += "ResultTable  missing. ";
                        return errMsg;
                    }
                    string errMsgToUpdate = String.Empty;
                    bool resUpdate = _startedEngine.UpdateRecord(_settingsMain[projName][_resultTableToken], id, strongDups, otherDups, ref errMsgToUpdate);
                    if (!resUpdate)
                    {
                        // Replaces rather than appends, so the caller sees only the update error.
                        errMsg = $"udate: {errMsgToUpdate}";
                        return errMsg;
                    }
                    Log.Info($"Results '{projName}' are updated PK={id} strong={strongDups} duplicates={otherDups} ");

                    CacheOptions cachedResult = CacheOptions.None;


                    if (settings.ContainsKey(_cacheOptionsToken))
                    {
                        if (!Enum.TryParse<CacheOptions>(settings[_cacheOptionsToken], out cachedResult))
                        {
                            Log.Info($"Unknown a 'CashedOptions' definition value in the settings of '{projName}'");
                            errMsg += $"Unknown Cache value '{settings[_cacheOptionsToken]}'. ";
                            return errMsg;
                        }
                    }
                    bool cacheResult = false;
                    switch (cachedResult)
                    {
                        case CacheOptions.Allways: cacheResult = true; break;
                        case CacheOptions.ExceptStrongDuplicates: if (strongDups == 0) cacheResult = true; break;
                        case CacheOptions.ExceptDuplicates: if (otherDups == 0 && strongDups == 0) cacheResult = true; break;
                        default:
                        case CacheOptions.None: cacheResult = false; break;
                    }
                    if (cacheResult == false)
                    {
                        Log.Info($"Values was not inserted in API cache table of '{projName}' through {cachedResult.ToString()}");
                        // Not caching is a normal outcome, so the caller still receives "Matching
                        // ok.".
                        return errMsg;
                    }

                    _startedEngine.AddToCacheTableRecord(values);
                    Log.Info($"Values was inserted in API cache table of '{projName}'");


                }
                catch (Exception ex)
                {
                    // The exception message and stack trace go back to the caller instead of to
                    // the log.
                    errMsg += ex.Message+ " "+ ex.StackTrace;
                }
            }
            return errMsg;
        }
        /// <summary>
        /// Adds the values to the cache table without matching or updating results. Returns true
        /// only when the project's engine exists and the insert did not throw.
        /// </summary>
        public bool AddToCachedTable(string projName, string[] matchihgValues)
        {
            Log.Info("AddToCachedTable() has got values:" + string.Join(", ", matchihgValues) + " '" + projName + "'");
            bool res = false;
            EngineWrapper _startedEngine;
            if (!startedEngines.TryGetValue(projName, out _startedEngine))
                Log.Info("Can't find a started engine for '" + projName + "'");
            else
            {
                lock (_startedEngine.Lock)
                {
                    try
                    {
                        _startedEngine.AddToCacheTableRecord(matchihgValues);
                        res = true;
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Exception happens AddToCachedTable()  with '" + projName + "':" + ex.Message);
                    }
                }
            }
            return res;
        }
        /// <summary>
        /// Returns fixed text that does not depend on the loaded engines.
        /// </summary>
        public string GetVersion()
        {
            return "3.3.9 (1.1.0)";
        }
        /// <summary>
        /// Each engine is disposed under its own lock, so a match already in progress on it
        /// finishes first. The dictionaries are then replaced rather than cleared, and Init reads
        /// the settings again to start fresh engines.
        /// </summary>
        public void ReInit()
        {
            foreach (KeyValuePair<string, EngineWrapper> pair in startedEngines)
            {
                EngineWrapper engineWrapper = pair.Value;
                lock (engineWrapper.Lock)
                {
                    engineWrapper.Dispose();
                }
            }
            startedEngines = new Dictionary<string, EngineWrapper>();
            _settingsMain = new Dictionary<string, Dictionary<string, string>>();
            GC.Collect();
            this.Init();
        }
        /// <summary>
        /// Returns one entry per engine, each cut to its first 300 characters, and then clears that
        /// engine's Errors, so each error is reported only once. Example: a 450-character error
        /// yields its first 300 characters, and a 120-character error is returned whole.
        /// </summary>
        public string[] GetErors()
        {
            List<string> _res = new List<string>();
            foreach (KeyValuePair<string, EngineWrapper> pair in startedEngines)
            {
                EngineWrapper engineWrapper = pair.Value;
                lock (engineWrapper.Lock)
                {
                    string err = engineWrapper.Errors;
                    int length = 300;
                    if(length> err.Length)
                        _res.Add(err);
                    else
                        _res.Add(err.Substring(0, length));
                    engineWrapper.Errors = string.Empty;
                }
            }
                return _res.ToArray();
        }
        /// <summary>
        /// Reads only the dictionary keys and takes no engine lock.
        /// </summary>
        public string[] GetLoadedProjects()
        {
            List<string> _res = new List<string>();
            foreach (KeyValuePair<string, EngineWrapper> pair in startedEngines)
            {
                _res.Add(pair.Key);
            }
            return _res.ToArray();
        }
        /// <summary>
        /// Flattens every engine's Pathes into one array, cutting each entry to 300 characters as
        /// GetErors does, but clears nothing.
        /// </summary>
        public string[] GetPathes()
        {
            List<string> _res = new List<string>();
            foreach (KeyValuePair<string, EngineWrapper> pair in startedEngines)
            {
                EngineWrapper engineWrapper = pair.Value;
                lock (engineWrapper.Lock)
                {
                    foreach (string path in engineWrapper.Pathes)
                    {
                        int length = 300;
                        if (length > path.Length)
                            _res.Add(path);
                        else
                            _res.Add(path.Substring(0, length));
                    }
                }
            }
            return _res.ToArray();
        }
    }
}
