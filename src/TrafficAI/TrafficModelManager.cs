/*
 * Scans the simulator's Community folder for traffic aircraft packages and parses each
 * aircraft.cfg and its neighbouring flight_model.cfg into Livery records. It then answers queries
 * for the livery that best fits a given airline, aircraft type, registration and flight number.
 * MatchingInitialize must run first: it clears the state, applies the author priority order,
 * locates the folder, gathers the aircraft.cfg paths and builds the lookup dictionaries, all held
 * in instance fields. MatchLiveries reads only those dictionaries and the airline and type tables
 * in CommonData, walking from the most specific match to the most generic and returning null when
 * every tier fails. Within each tier the author list in ModelOrdering decides which package wins,
 * and a random pick spreads traffic across equal candidates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TrafficAI
{
    /// <summary>
    /// Holds all parsed liveries and their indexes as instance state, so each component instance
    /// keeps its own catalogue, rebuilt whenever MatchingInitialize is called.
    /// </summary>
    public class TrafficModelManager : MonoBehaviour
    {
        [SerializeField]
        private AIAircraftManager aiAircraftManager;

        /// <summary>
        /// Supplies ModelPriorities, whose entries 0, 1 and 2 map to FSLTL, AIG and JF when
        /// MatchingInitialize rewrites ModelOrdering.
        /// </summary>
        [SerializeField]
        private ModelPriorityValue modelPriorityValue;

        /// <summary>
        /// Rebuilds the whole catalogue from disk. The lists are cleared because GetFiles and
        /// GenerateModels append to aircraftFiles and aircraftModels, so a second call without
        /// clearing would duplicate every livery.
        /// </summary>
        public void MatchingInitialize(bool simconnectEnabled, bool isMSFS2024)
        {
            aircraftFiles.Clear();
            aircraftModels.Clear();
            aircraftModelsWithBlanks.Clear();
            liveryByIcaoAirline.Clear();
            liveryByIcaoAirlineForCargo.Clear();
            liveryByModel.Clear();
            liveryByModelForCargo.Clear();
            liveryByIcaoTypeWithBlanks.Clear();
            liveryByIcaoTypeWithBlanksForCargo.Clear();
            liveryByRegistration.Clear();

            // With no priorities the default ordering is kept. Otherwise slot i takes the author
            // for the i-th priority, stopping at whichever array is shorter, and a value other
            // than 0, 1 or 2 leaves that slot as it was. For priorities {1, 0} the order becomes
            // AIG, FSLTL, JF, GAMOD.
            if (modelPriorityValue.ModelPriorities != null)
            {
                for (int i = 0; i < modelPriorityValue.ModelPriorities.Count() && i < ModelOrdering.Length; i++)
                {
                    switch (modelPriorityValue.ModelPriorities[i])
                    {
                        case 0:
                            ModelOrdering[i] = ModelAuthor.FSLTL;
                            break;
                        case 1:
                            ModelOrdering[i] = ModelAuthor.AIG;
                            break;
                        case 2:
                            ModelOrdering[i] = ModelAuthor.JF;
                            break;
                    }
                }
            }

            // The three steps run in this order because GenerateModels reads the paths GetFiles
            // collected from the folder FindCommunity returned.
            string communityPath = FindCommunity(simconnectEnabled, isMSFS2024);
            GetFiles(communityPath);
            GenerateModels();
        }

        /// <summary>
        /// Counts across every parsed livery, passenger and cargo alike, so the result reflects the
        /// last MatchingInitialize run.
        /// </summary>
        public int CountLiveriesOfType(ModelAuthor modelAuthor)
        {
            return aircraftModels.Where(aLivery => aLivery.modelAuthor == modelAuthor).Count();
        }

        /// <summary>
        /// Tries tiers in a fixed order and returns at the first hit: exact registration, codeshare
        /// model-code match, airline and type for liveries without registration, airline and type
        /// for any livery, codeshare model-code match on fallback types, airline on fallback types,
        /// blank liveries of the type, and blank liveries of any fallback type. Every tier except
        /// registration takes the first author in ModelOrdering that has candidates and picks one
        /// of that author's liveries at random, so repeated calls can differ. An empty type yields
        /// null at once.
        /// </summary>
        public Livery MatchLiveries(string icaoAirline, string icaoType, string registration, string iataFlight, bool isCargo, CommonData commonData)
        {
            string thisIcaoType = icaoType;
            bool wasCodeShare = false;

            if (string.IsNullOrEmpty(thisIcaoType))
            {
                return null;
            }

            // The first two characters of the flight number are taken as the marketing airline
            // code, so "BA123" gives "BA", and a flight number shorter than two characters passes
            // an empty code. When the operator returned by GetAirlineIcaoFromOperator differs from
            // icaoAirline, the flight is treated as a codeshare. The operator's code replaces
            // icaoAirline for every later tier only when it is not empty.
            if (!string.IsNullOrEmpty(iataFlight))
            {
                string flightAirlineCode = iataFlight.Count() < 2 ? "" : iataFlight.Substring(0, 2);
                string realAirlineOperatorIcao = commonData.AirlineOperators.GetAirlineIcaoFromOperator(icaoAirline, flightAirlineCode);
                wasCodeShare = icaoAirline != realAirlineOperatorIcao;

                if (!string.IsNullOrEmpty(realAirlineOperatorIcao))
                {
                    icaoAirline = realAirlineOperatorIcao;
                }
            }

            // An exact registration wins over everything else, whatever the type or cargo flag.
            // Candidates are sorted by their author's position in ModelOrdering, so with the
            // default order an FSLTL livery beats an AIG one for the same registration; this tier
            // takes the first candidate, not a random one.
            if (!string.IsNullOrEmpty(registration) && liveryByRegistration.TryGetValue(registration, out List<Livery> matchingRegistrations))
            {
                Livery exactReg = matchingRegistrations.OrderBy(aLivery => Array.IndexOf(ModelOrdering, aLivery.modelAuthor)).FirstOrDefault();

                if (exactReg != null)
                {
                    return exactReg;
                }
            }

            bool foundValue;

            // Model-code tier, used only for codeshares. The key with the trailing "X" is tried
            // before the plain airline code, matching how GenerateModels builds the model index,
            // and the livery's type must still equal the requested type exactly.
            if (!string.IsNullOrEmpty(icaoAirline) && wasCodeShare)
            {
                foundValue = false;

                // Prefer Model CODEX matches
                if (isCargo)
                {
                    foundValue = liveryByModelForCargo.TryGetValue(icaoAirline + "X", out matchingRegistrations);

                    if (!foundValue)
                    {
                        foundValue = liveryByModelForCargo.TryGetValue(icaoAirline, out matchingRegistrations);
                    }
                }
                else
                {
                    foundValue = liveryByModel.TryGetValue(icaoAirline + "X", out matchingRegistrations);

                    if (!foundValue)
                    {
                        foundValue = liveryByModel.TryGetValue(icaoAirline, out matchingRegistrations);
                    }
                }

                if (foundValue)
                {
                    List<Livery> newMatches = matchingRegistrations.FindAll(aLivery => aLivery.icaoType == thisIcaoType);

                    if (newMatches != null && newMatches.Count > 0)
                    {
                        // ModelOrdering is walked from the front and the first author with at
                        // least one candidate wins; Random.Range with integer bounds excludes the
                        // upper bound, so the index always falls inside the list.
                        foreach (ModelAuthor priorityAuthor in ModelOrdering)
                        {
                            List<Livery> priorityMatches = newMatches.Where(aLivery => aLivery.modelAuthor == priorityAuthor).ToList();

                            if (priorityMatches.Count > 0)
                            {
                                int randomIndex3 = UnityEngine.Random.Range(0, priorityMatches.Count);
                                return priorityMatches[randomIndex3];
                            }
                        }
                    }
                }
            }

            // Must match both airline and type unless there was a codeshare
            if (!string.IsNullOrEmpty(icaoAirline))
            {
                foundValue = false;

                if (isCargo)
                {
                    foundValue = liveryByIcaoAirlineForCargo.TryGetValue(icaoAirline, out matchingRegistrations);
                }
                else
                {
                    foundValue = liveryByIcaoAirline.TryGetValue(icaoAirline, out matchingRegistrations);
                }

                if (foundValue)
                {
                    // Only liveries with no registration qualify here, so a generic airline livery
                    // is preferred over one painted for a specific tail number; the next tier
                    // drops that filter.
                    List<Livery> matches = matchingRegistrations.FindAll(aLivery => aLivery.icaoType == thisIcaoType && string.IsNullOrEmpty(aLivery.registration));

                    if (matches != null && matches.Count > 0)
                    {
                        foreach (ModelAuthor priorityAuthor in ModelOrdering)
                        {
                            List<Livery> priorityMatches = matches.Where(aLivery => aLivery.modelAuthor == priorityAuthor).ToList();

                            if (priorityMatches.Count > 0)
                            {
                                int randomIndex = UnityEngine.Random.Range(0, priorityMatches.Count);
                                return priorityMatches[randomIndex];
                            }
                        }
                    }
                }
            }

            // Try airline and type, including registered liveries
            if (!string.IsNullOrEmpty(icaoAirline))
            {
                foundValue = false;

                if (isCargo)
                {
                    foundValue = liveryByIcaoAirlineForCargo.TryGetValue(icaoAirline, out matchingRegistrations);
                }
                else
                {
                    foundValue = liveryByIcaoAirline.TryGetValue(icaoAirline, out matchingRegistrations);
                }

                if (foundValue)
                {
                    // Same lookup as the previous tier without the registration filter, so a
                    // registered livery of the right airline and type is used when no generic one
                    // exists.
                    List<Livery> matches = matchingRegistrations.FindAll(aLivery => aLivery.icaoType == thisIcaoType);

                    if (matches != null && matches.Count > 0)
                    {
                        foreach (ModelAuthor priorityAuthor in ModelOrdering)
                        {
                            List<Livery> priorityMatches = matches.Where(aLivery => aLivery.modelAuthor == priorityAuthor).ToList();

                            if (priorityMatches.Count > 0)
                            {
                                int randomIndex = UnityEngine.Random.Range(0, priorityMatches.Count);
                                return priorityMatches[randomIndex];
                            }
                        }
                    }
                }
            }

            // Codeshare variant on fallback types. FallbackTypesByIcao holds a comma-separated
            // list, so " A20N, A320 " splits and trims to A20N and A320, and any livery of those
            // types under the airline's model code qualifies. Unlike the earlier model-code tier,
            // the plain code is tried before the "X" code here.
            if (commonData.AircraftTypes.FallbackTypesByIcao.ContainsKey(thisIcaoType) && !string.IsNullOrEmpty(icaoAirline) && wasCodeShare)
            {
                string fallbackTypes = commonData.AircraftTypes.FallbackTypesByIcao[thisIcaoType];

                List<string> fallbackTypeList = fallbackTypes.Split(',').Select(s => s.Trim()).ToList();

                foundValue = false;

                // Prefer Model CODEX matches
                if (isCargo)
                {
                    foundValue = liveryByModelForCargo.TryGetValue(icaoAirline, out matchingRegistrations);

                    if (!foundValue)
                    {
                        foundValue = liveryByModelForCargo.TryGetValue(icaoAirline + "X", out matchingRegistrations);
                    }
                }
                else
                {
                    foundValue = liveryByModel.TryGetValue(icaoAirline, out matchingRegistrations);

                    if (!foundValue)
                    {
                        foundValue = liveryByModel.TryGetValue(icaoAirline + "X", out matchingRegistrations);
                    }
                }

                if (foundValue)
                {
                    List<Livery> newMatches = matchingRegistrations.FindAll(aLivery => fallbackTypeList.Contains(aLivery.icaoType));

                    if (newMatches != null && newMatches.Count > 0)
                    {
                        foreach (ModelAuthor priorityAuthor in ModelOrdering)
                        {
                            List<Livery> priorityMatches = newMatches.Where(aLivery => aLivery.modelAuthor == priorityAuthor).ToList();

                            if (priorityMatches.Count > 0)
                            {
                                int randomIndex2 = UnityEngine.Random.Range(0, priorityMatches.Count);
                                return priorityMatches[randomIndex2];
                            }
                        }
                    }
                }
            }

            // Some airlines don't have a fitting variation, so try with fallback type
            if (!string.IsNullOrEmpty(icaoAirline) && commonData.AircraftTypes.FallbackTypesByIcao.ContainsKey(thisIcaoType))
            {
                string fallbackTypes = commonData.AircraftTypes.FallbackTypesByIcao[thisIcaoType];

                List<string> fallbackTypeList = fallbackTypes.Split(',').Select(s => s.Trim()).ToList();

                foundValue = false;

                if (isCargo)
                {
                    foundValue = liveryByIcaoAirlineForCargo.TryGetValue(icaoAirline, out matchingRegistrations);
                }
                else
                {
                    foundValue = liveryByIcaoAirline.TryGetValue(icaoAirline, out matchingRegistrations);
                }

                if (foundValue)
                {
                    // Any livery of the operating airline whose type is in the fallback list
                    // qualifies, registered or not.
                    List<Livery> matches = matchingRegistrations.FindAll(aLivery => fallbackTypeList.Contains(aLivery.icaoType));

                    if (matches != null && matches.Count > 0)
                    {
                        foreach (ModelAuthor priorityAuthor in ModelOrdering)
                        {
                            List<Livery> priorityMatches = matches.Where(aLivery => aLivery.modelAuthor == priorityAuthor).ToList();

                            if (priorityMatches.Count > 0)
                            {
                                int randomIndex = UnityEngine.Random.Range(0, priorityMatches.Count);
                                return priorityMatches[randomIndex];
                            }
                        }
                    }
                }
            }

            // Find airline Blank liveries for type
            foundValue = false;

            // Blank liveries are those whose airline is one of AirlineBlanks, looked up by the
            // requested type alone, so the airline no longer matters from here on. This tier and
            // the next run even when icaoAirline is empty.
            if (isCargo)
            {
                foundValue = liveryByIcaoTypeWithBlanksForCargo.TryGetValue(thisIcaoType, out matchingRegistrations);
            }
            else
            {
                foundValue = liveryByIcaoTypeWithBlanks.TryGetValue(thisIcaoType, out matchingRegistrations);
            }

            if (foundValue && matchingRegistrations != null && matchingRegistrations.Count > 0)
            {
                foreach (ModelAuthor priorityAuthor in ModelOrdering)
                {
                    List<Livery> priorityMatches = matchingRegistrations.Where(aLivery => aLivery.modelAuthor == priorityAuthor).ToList();

                    if (priorityMatches.Count > 0)
                    {
                        int randomIndex = UnityEngine.Random.Range(0, priorityMatches.Count);
                        return priorityMatches[randomIndex];
                    }
                }
            }

            // Last resort: every blank livery of the matching cargo set is flattened into one list
            // and filtered by the fallback types. The flattening is redone on each call that
            // reaches this point.
            if (commonData.AircraftTypes.FallbackTypesByIcao.ContainsKey(thisIcaoType))
            {
                // Some airlines don't have a fitting variation, so try with fallback type
                string fallbackTypes = commonData.AircraftTypes.FallbackTypesByIcao[thisIcaoType];

                List<string> fallbackTypeList = fallbackTypes.Split(',').Select(s => s.Trim()).ToList();

                foundValue = false;

                if (isCargo)
                {
                    foundValue = (matchingRegistrations = liveryByIcaoTypeWithBlanksForCargo.Values.SelectMany(l => l).ToList()).Count > 0;
                }
                else
                {
                    foundValue = (matchingRegistrations = liveryByIcaoTypeWithBlanks.Values.SelectMany(l => l).ToList()).Count > 0;
                }

                if (foundValue)
                {
                    List<Livery> matches = matchingRegistrations.FindAll(aLivery => fallbackTypeList.Contains(aLivery.icaoType));

                    if (matches != null && matches.Count > 0)
                    {
                        foreach (ModelAuthor priorityAuthor in ModelOrdering)
                        {
                            List<Livery> priorityMatches = matches.Where(aLivery => aLivery.modelAuthor == priorityAuthor).ToList();

                            if (priorityMatches.Count > 0)
                            {
                                int randomIndex = UnityEngine.Random.Range(0, priorityMatches.Count);
                                return priorityMatches[randomIndex];
                            }
                        }
                    }
                }
            }

            // Null tells the caller that no installed livery fits the type, not even a generic
            // one.
            return null;
        }

        /// <summary>
        /// Returns the folder whose subfolders GetFiles scans. In the editor without SimConnect a
        /// fixed debug folder is used; otherwise the path is read from UserCfg.opt, checking the
        /// Store location before the other one. When neither file exists the result is empty and
        /// GetFiles then finds nothing.
        /// </summary>
        private string FindCommunity(bool simconnectEnabled, bool isMSFS2024)
        {
            if (Application.isEditor && simconnectEnabled == false)
            {
                return Constants.trafficDebugModelsPath;
            }

            // Path of MSFS 2020 user configuration file
            string optionsFile2020 = isMSFS2024 ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/Microsoft Flight Simulator 2024/UserCfg.opt" : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/Microsoft Flight Simulator/UserCfg.opt";
            // Path of MSFS 2020 user configuration file as provided by MS Store version
            string optionsFileStore =  isMSFS2024 ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "/Packages/Microsoft.Limitless_8wekyb3d8bbwe/LocalCache/UserCfg.opt" : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "/Packages/Microsoft.FlightSimulator_8wekyb3d8bbwe/LocalCache/UserCfg.opt";
            
            // Store user configuration path for later use
            string activeConfigFile;
            if (File.Exists(optionsFileStore))
            {
                activeConfigFile = optionsFileStore;
            }
            else if (File.Exists(optionsFile2020))
            {
                activeConfigFile = optionsFile2020;
            }
            else
            {
                return "";
            }

            string fileContents = File.ReadAllText(activeConfigFile);

            // The path is taken to end at the last double quote in the rest of the file, so the
            // key is expected to be the final quoted entry in UserCfg.opt.
            if (fileContents.Contains("InstalledPackagesPath"))
            {
                // Adding 22 skips the 21-character key plus one separator, landing on the opening
                // quote. For the text InstalledPackagesPath "D:\MSFS", the substring starts at
                // '"'. Substring(1, lastQuote - 1) then yields D:\MSFS, and "/community/" is
                // appended.
                int pos = fileContents.IndexOf("InstalledPackagesPath") + 22;
                string communityFolderString = fileContents.Substring(pos);
                return communityFolderString.Substring(1, communityFolderString.LastIndexOf('"') - 1) + "/community/";
            }
            else
            {
                // Without the key no folder can be found, and Environment.Exit ends the process
                // with code 0, so the return below is not reached from this branch.
                Console.WriteLine("Can't locate community folder");
                Environment.Exit(0);
            }

            return "c:\\";
        }

        /// <summary>
        /// Only top-level subfolders whose lowercased name contains one of the four package names
        /// are searched, recursively, for files named aircraft.cfg. Any exception, such as an
        /// unreadable folder or an empty path, ends the whole scan: paths already added stay, the
        /// remaining folders are skipped, and the folder passed in is printed.
        /// </summary>
        private void GetFiles(string dir)
        {
            try
            {
                foreach (string d in Directory.GetDirectories(dir))
                {
                    if (d.ToLower().Contains("fsltl-traffic-base") || d.ToLower().Contains("justflight-aircraft-traffic-fleet") || d.ToLower().Contains("aig-aitraffic-oci") || d.ToLower().Contains("gamod1-models"))
                    {
                        string[] files = Directory.GetFiles(d, "aircraft.cfg", SearchOption.AllDirectories);

                        if (files.Length != 0)
                        {
                            foreach (string file in files)
                            {
                                aircraftFiles.Add(file);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                Console.WriteLine("Broken folder link: " + dir);
            }
        }

        /// <summary>
        /// Turns each collected aircraft.cfg into liveries and then rebuilds every lookup
        /// dictionary from aircraftModels. The dictionaries are replaced on each call while
        /// aircraftModels accumulates, which is why MatchingInitialize clears it first.
        /// </summary>
        private void GenerateModels()
        {
            foreach (string filePath in aircraftFiles)
            {
                // Declared for each aircraft, so one without flight_model.cfg, or without one of
                // the keys, gets zero and not the values read for the previous aircraft.
                float wingSpan = 0f;
                float gearXPosition = 0f;
                float staticPitch = 0f;
                float staticCG = 0f;

                // flight_model.cfg is looked for only in the same folder as aircraft.cfg; when it
                // is absent all four values stay zero.
                string[] flightModelFile = Directory.GetFiles(Path.GetDirectoryName(filePath), "flight_model.cfg", SearchOption.TopDirectoryOnly);

                if (flightModelFile.Length != 0)
                {
                    string data = File.ReadAllText(flightModelFile.First());
                    // The lazy (?:\s|.)*? crosses line breaks to reach the first point.0 line
                    // after [CONTACT_POINTS], and .* then takes that line to its end. The second
                    // comma field becomes wingSpan, so point.0 = 1, 12.5, -3 gives 12.5.
                    string wingSpanPattern = @"\[CONTACT_POINTS\](?:\s|.)*?(point\.0\s*=\s*.*)";

                    Match wingSpanMatch = Regex.Match(data, wingSpanPattern, RegexOptions.IgnoreCase);

                    if (wingSpanMatch.Success)
                    {
                        string[] values = wingSpanMatch.Groups[1].Value.Split(",");

                        if (values.Length > 1)
                        {
                            // The file's numbers use a decimal point whatever the culture; a field
                            // that is not a number leaves the span at zero.
                            float.TryParse(values[1], NumberStyles.Float, CultureInfo.InvariantCulture, out wingSpan);
                        }
                    }

                    // Only the first number after the key is captured, so reference_datum_position
                    // = 5.5, 0, 0 gives 5.5.
                    string referenceDatumPattern = @"reference_datum_position\s*=\s*(-?\d+(\.\d+)?)";
                    Match referenceDatumMatch = Regex.Match(data, referenceDatumPattern, RegexOptions.IgnoreCase);

                    if (referenceDatumMatch.Success)
                    {
                        gearXPosition = float.Parse(referenceDatumMatch.Groups[1].Value, CultureInfo.InvariantCulture);
                    }

                    string staticPitchPattern = @"static_pitch\s*=\s*(-?\d+(\.\d+)?)";
                    Match staticPitchMatch = Regex.Match(data, staticPitchPattern, RegexOptions.IgnoreCase);

                    if (staticPitchMatch.Success)
                    {
                        string staticPitchValue = staticPitchMatch.Groups[1].Value;
                        // The pitch is stored with its sign flipped: static_pitch = 2.5 gives
                        // -2.5.
                        staticPitch = -1f * float.Parse(staticPitchValue, CultureInfo.InvariantCulture);
                    }

                    string staticCgPattern = @"static_cg_height\s*=\s*(-?\d+(\.\d+)?)";
                    Match staticCgMatch = Regex.Match(data, staticCgPattern, RegexOptions.IgnoreCase);

                    if (staticCgMatch.Success)
                    {
                        staticCG = float.Parse(staticCgMatch.Groups[1].Value, CultureInfo.InvariantCulture);
                    }
                }

                // The author is inferred from the full path, not just the package folder. Each
                // later test overrides the earlier ones, so a path containing both "aig" and
                // "gamod" ends up GAMOD, and a path matching none stays FSLTL.
                string fileString = File.ReadAllText(filePath);
                ModelAuthor modelAuthor = ModelAuthor.FSLTL;

                if (filePath.ToLower().Contains("aig"))
                {
                    modelAuthor = ModelAuthor.AIG;
                }

                if (filePath.ToLower().Contains("justflight"))
                {
                    modelAuthor = ModelAuthor.JF;
                }

                if (filePath.ToLower().Contains("gamod"))
                {
                    modelAuthor = ModelAuthor.GAMOD;
                }

                List<Livery> extracted = ExtractFltsimSections(fileString, modelAuthor, wingSpan, gearXPosition, staticPitch, staticCG);
                aircraftModels.AddRange(extracted);
            }

            // A livery whose airline is exactly the empty string also counts as blank, because
            // AirlineBlanks contains "".
            aircraftModelsWithBlanks = aircraftModels.FindAll(a => AirlineBlanks.Contains(a.airline));

            // GroupBy before ToDictionary makes each key unique, so liveries sharing a
            // registration, airline or code land in one list. The registration index mixes cargo
            // and passenger liveries, while the other three pairs split on isCargo.
            liveryByRegistration = aircraftModels
                .Where(l => !string.IsNullOrEmpty(l.registration))
                .GroupBy(l => l.registration)
                .ToDictionary(g => g.Key, g => g.ToList());

            liveryByIcaoAirline = aircraftModels
                .Where(l => !string.IsNullOrEmpty(l.airline) && !l.isCargo)
                .GroupBy(l => l.airline)
                .ToDictionary(g => g.Key, g => g.ToList());

            // The model key is the first three characters, or four when the fourth is 'X': "DLHX1"
            // is filed under "DLHX" and "DLH1" under "DLH". Models shorter than three characters
            // are left out of this index.
            liveryByModel = aircraftModels
                .Where(l => !string.IsNullOrEmpty(l.model) && l.model.Length >= 3 && !l.isCargo)
                .GroupBy(l => l.model.Length >= 4 && l.model[3] == 'X' ? l.model.Substring(0, 4) : l.model.Substring(0, 3))
                .ToDictionary(g => g.Key, g => g.ToList());

            // The type-keyed indexes are built from the blank subset only, so a branded livery is
            // never returned by the type-only tiers of MatchLiveries.
            liveryByIcaoTypeWithBlanks = aircraftModelsWithBlanks
                .Where(l => !string.IsNullOrEmpty(l.icaoType) && !l.isCargo)
                .GroupBy(l => l.icaoType)
                .ToDictionary(g => g.Key, g => g.ToList());

            liveryByIcaoAirlineForCargo = aircraftModels
                .Where(l => !string.IsNullOrEmpty(l.airline) && l.isCargo)
                .GroupBy(l => l.airline)
                .ToDictionary(g => g.Key, g => g.ToList());

            liveryByModelForCargo = aircraftModels
                .Where(l => !string.IsNullOrEmpty(l.model) && l.model.Length >= 3 && l.isCargo)
                .GroupBy(l => l.model.Length >= 4 && l.model[3] == 'X' ? l.model.Substring(0, 4) : l.model.Substring(0, 3))
                .ToDictionary(g => g.Key, g => g.ToList());

            liveryByIcaoTypeWithBlanksForCargo = aircraftModelsWithBlanks
                .Where(l => !string.IsNullOrEmpty(l.icaoType) && l.isCargo)
                .GroupBy(l => l.icaoType)
                .ToDictionary(g => g.Key, g => g.ToList());
        }

        /// <summary>
        /// Splits one aircraft.cfg into liveries. The ICAO type is taken once from the first
        /// icao_type_designator anywhere in the file and shared by every section, so a file without
        /// one yields no liveries. The flight-model values are likewise copied onto each livery.
        /// </summary>
        private List<Livery> ExtractFltsimSections(string data, ModelAuthor modelAuthor, float wingSpan, float gearXPosition, float staticPitch, float staticCG)
        {
            List<Livery> result = new List<Livery>();
            // Match entire data for icao_type_designator
            Regex icaoTypeRegex = new Regex(@"icao_type_designator\s*=\s*""(.*?)""", RegexOptions.IgnoreCase);
            Match icaoTypeMatch = icaoTypeRegex.Match(data);
            string icaoType;
            if (icaoTypeMatch.Success)
            {
                icaoType = icaoTypeMatch.Groups[1].Value;
            }
            else
            {
                return result;
            }

            // Match entire data for all [fltsim.#] sections
            Regex fltsimRegex = new Regex(@"(?s)\[fltsim\.\d+\](.*?)(?=\[fltsim\.|\z)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            // Each match's body runs from just after a [fltsim.N] header up to the next "[fltsim."
            // or the end of the file, so keys from any later non-fltsim section also fall into the
            // last body.
            MatchCollection matches = fltsimRegex.Matches(data);
            
            if (matches.Count > 0)
            {
                foreach (Match match in matches)
                {
                    string section = match.Groups[1].Value;
                    // Extract model data
                    Livery livery = ExtractModelData(section, icaoType);

                    if (livery != null)
                    {
                        livery.modelAuthor = modelAuthor;
                        // parkingX adds the two flight-model values: a datum of 5 and a span of
                        // 12.5 give 17.5.
                        livery.parkingX = gearXPosition + wingSpan;
                        livery.staticCG = staticCG;
                        livery.staticPitch = staticPitch;

                        // Sections without a title, or whose title contains -STUB, are dropped.
                        if (!string.IsNullOrEmpty(livery.title) && !livery.title.Contains("-STUB"))
                        {
                            result.Add(livery);
                        }
                    }
                }
            }
            else
            {
                // If no [fltsim] sections found, try the first section as model info
                Regex modelInfoRegex = new Regex(@"(\[fltsim\.\d+\][^\[]*)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                // Groups[0].Value is the empty string when the pattern fails, and that is what
                // ExtractModelData then receives.
                Match modelInfoMatch = modelInfoRegex.Match(data);
                string modelInfo = modelInfoMatch.Groups[0].Value;
                Livery livery = ExtractModelData(modelInfo, icaoType);

                if (livery != null)
                {
                    livery.modelAuthor = modelAuthor;
                    livery.parkingX = gearXPosition + wingSpan;
                    livery.staticCG = staticCG;
                    livery.staticPitch = staticPitch;

                    if (!string.IsNullOrEmpty(livery.title) && !livery.title.Contains("-STUB"))
                    {
                        result.Add(livery);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the keys of one section. Quotes are stripped first so values come out unquoted,
        /// and each key takes its first occurrence in the section up to a semicolon or line end,
        /// trimmed, so atc_id = N123 ; note gives N123. With ExplicitCapture the unnamed groups do
        /// not capture, which makes the named group Groups[1].
        /// </summary>
        private Livery ExtractModelData(string data, string icaoType)
        {
            try
            {
                Livery model = new Livery();
                model.icaoType = icaoType;
                data = data.Replace("\"", "");

                // Regex pattern to match title, icao_airline, and model values
                string titlePattern = @"title(\s*?)=(\s*?)(?<title>[^;\r\n]*)";
                string airlinePattern = @"icao_airline(\s*?)=(\s*?)(?<airline>[^;\r\n]*)";
                string modelPattern = @"model(\s*?)=(\s*?)(?<model>[^;\r\n]*)";
                string parkingPattern = @"atc_parking_types(\s*?)=(\s*?)(?<parking>[^;\r\n]*)";
                string parkingAirlinePattern = @"atc_parking_codes(\s*?)=(\s*?)(?<parkingAirline>[^;\r\n]*)";
                string regPattern = @"atc_id(\s*?)=(\s*?)(?<reg>[^;\r\n]*)";
                // Match title, airline, and model
                Match titleMatch = Regex.Match(data, titlePattern, RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture);
                Match airlineMatch = Regex.Match(data, airlinePattern, RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture);
                Match modelMatch = Regex.Match(data, modelPattern, RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture);
                Match parkingMatch = Regex.Match(data, parkingPattern, RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture);
                Match parkingAirlineMatch = Regex.Match(data, parkingAirlinePattern, RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture);
                Match regMatch = Regex.Match(data, regPattern, RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture);

                if (titleMatch.Success)
                {
                    model.title = titleMatch.Groups[1].Value.Trim();
                }
                if (airlineMatch.Success)
                {
                    model.airline = airlineMatch.Groups[1].Value.Trim();
                }
                if (modelMatch.Success)
                {
                    model.model = modelMatch.Groups[1].Value.Trim();
                }
                if (parkingMatch.Success)
                {
                    model.parking = parkingMatch.Groups[1].Value.Trim();
                }
                if (parkingAirlineMatch.Success)
                {
                    model.parkingAirline = parkingAirlineMatch.Groups[1].Value.Trim();
                }
                if (regMatch.Success)
                {
                    model.registration = regMatch.Groups[1].Value.Trim();
                }

                // A livery counts as cargo when its parking types contain CARGO in any letter
                // case, as in GATE,CARGO.
                model.isCargo = model.parking.ToUpper().Contains("CARGO");

                return model;
            }
            catch
            {
                // A failure is logged with the aircraft type and null is returned, which
                // ExtractFltsimSections skips.
                EventLogger.Log("Error extracting traffic model data for " + icaoType + " - check model install", true);
                return null;
            }
        }

        /// <summary>
        /// Paths of every aircraft.cfg found by GetFiles, read by GenerateModels.
        /// </summary>
        private List<string> aircraftFiles = new List<string>();
        /// <summary>
        /// Every parsed livery; the dictionaries below index subsets of it and hold the same Livery
        /// objects.
        /// </summary>
        private List<Livery> aircraftModels = new List<Livery>();
        private List<Livery> aircraftModelsWithBlanks = new List<Livery>();
        /// <summary>
        /// Keyed by exact registration, cargo and passenger together.
        /// </summary>
        private Dictionary<string, List<Livery>> liveryByRegistration = new Dictionary<string, List<Livery>>();
        private Dictionary<string, List<Livery>> liveryByIcaoAirline = new Dictionary<string, List<Livery>>();
        /// <summary>
        /// Keyed by the three- or four-character model code built in GenerateModels and read only
        /// by the codeshare tiers.
        /// </summary>
        private Dictionary<string, List<Livery>> liveryByModel = new Dictionary<string, List<Livery>>();
        private Dictionary<string, List<Livery>> liveryByIcaoAirlineForCargo = new Dictionary<string, List<Livery>>();
        private Dictionary<string, List<Livery>> liveryByModelForCargo = new Dictionary<string, List<Livery>>();
        /// <summary>
        /// Blank liveries only, keyed by ICAO type.
        /// </summary>
        private Dictionary<string, List<Livery>> liveryByIcaoTypeWithBlanks = new Dictionary<string, List<Livery>>();
        private Dictionary<string, List<Livery>> liveryByIcaoTypeWithBlanksForCargo = new Dictionary<string, List<Livery>>();
        /// <summary>
        /// Airline codes whose liveries count as unbranded blanks.
        /// </summary>
        private string[] AirlineBlanks = new string[] { "ZZZ", "ZZZZ", "JFL", "GA2T", "GA2J", "" };
        /// <summary>
        /// Author priority, with the first entry preferred; MatchingInitialize may overwrite the
        /// leading slots. An author missing from the array is never chosen by the tier loops in
        /// MatchLiveries.
        /// </summary>
        private ModelAuthor[] ModelOrdering = new ModelAuthor[] { ModelAuthor.FSLTL, ModelAuthor.AIG, ModelAuthor.JF, ModelAuthor.GAMOD };
    }
}
