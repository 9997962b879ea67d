/*
 * Counts the kinds of entry inside RPF packfiles and writes the counts to a CSV, or compares RPFs
 * that share a name across two directory trees. Main reads the options and deletes any existing
 * output file, then takes one of two paths. Without the compare flag, it collects every *.rpf
 * under the trailing directories, tallies each file's entries into an RpfStats and writes one CSV
 * row per RPF. With the compare flag and both directory options, it pairs RPFs by file name and
 * appends one row per pair, listing entry names found only in the second tree's RPF. Errors on one
 * file are logged and that file is skipped, so the rest of the run continues.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using RSG.Base.IO;
using RSG.Base.Logging;
using RSG.ManagedRage;
using RSG.Base.OS;
using R = RSG.ManagedRage;

namespace RpfStatsDump
{
    /// <summary>
    /// Per-RPF tally; a default instance with every count at zero is also stored for an RPF that
    /// fails to load, so it still gets a CSV row.
    /// </summary>
    struct RpfStats
    {
        public int numDrawable;
        public int numFragment;
        public int numTXD;
        public int numDrawDict;
        public int numResource;
        public int numFile;
    };

    class Program
    {
        private const string OPT_OUTPUT = "output";
        private const string OPT_COMPARE_RPFS = "compare";
        private const string OPT_COMPARE_DIRECTORY_1 = "directory1";
        private const string OPT_COMPARE_DIRECTORY_2 = "directory2";

        /// <summary>
        /// Extension patterns shared by the Is* helpers below; the '?' leaves the first character
        /// of the extension open.
        /// </summary>
        static Wildcard drawableWc = new Wildcard("*.?dr");
        static Wildcard fragmentWc = new Wildcard("*.?ft");
        static Wildcard drawDictWc = new Wildcard("*.?dd");
        static Wildcard txdWc = new Wildcard("*.?td");

        private static void Main(string[] args)
        {
            LogFactory.Initialize();
            LogFactory.CreateApplicationConsoleLogTarget();

            LongOption[] lopts = new LongOption[] {
                new LongOption(OPT_OUTPUT, LongOption.ArgType.Required,
                    "Output CSV filename."),
                new LongOption(OPT_COMPARE_RPFS, LongOption.ArgType.None,
                    "Compare RPFs."),
                new LongOption(OPT_COMPARE_DIRECTORY_1, LongOption.ArgType.Required,
                    "First directory to compare."),
                new LongOption(OPT_COMPARE_DIRECTORY_2, LongOption.ArgType.Required,
                    "Second directory to compare.")
            };
            Getopt opts = new Getopt(args, lopts);

            // Default target when no --output option is given.
            string outputFilename = "x:\\rpf_stats.csv";
            if (opts.HasOption(OPT_OUTPUT))
                outputFilename = (string)opts[OPT_OUTPUT];

            // The old file is removed up front because compare mode only ever appends; if the
            // delete fails it is just logged, and compare rows would then be added after the old
            // content.
            if (File.Exists(outputFilename))
            {
                try
                {
                    File.Delete(outputFilename);
                }
                catch (Exception ex)
                {
                    LogFactory.ApplicationLog.Exception(
                        ex, "Exception while trying to delete output file: {0}", outputFilename);
                }
            }

            // Stats mode: with no trailing directories the file list is empty and the CSV gets
            // only its header.
            if (!opts.HasOption(OPT_COMPARE_RPFS))
            {
                IDictionary<String, RpfStats> rpfData = 
                    new Dictionary<String, RpfStats>();
                List<String> filenames = new List<String>();
                foreach (String directory in opts.TrailingOptions)
                {
                    LogFactory.ApplicationLog.Message(
                        "Finding all RPFs in {0}", directory);
                    String fullPath = Path.GetFullPath(directory);
                    String[] directoryFilenames = Directory.GetFiles(fullPath, "*.rpf",
                        SearchOption.AllDirectories);
                    // Overlapping directories yield the same path twice; the second rpfData.Add
                    // then throws on the duplicate key, the inner catch logs it, and that path
                    // keeps its first row.
                    filenames.AddRange(directoryFilenames);
                }
                LogFactory.ApplicationLog.Message("{0} found.", filenames.Count);
            
                try
                {
                    // A single Packfile instance is loaded once for each file in turn.
                    Packfile p = new Packfile();
                    foreach (String filename in filenames)
                    {
                        try
                        {
                            LogFactory.ApplicationLog.Message("Loading {0}", filename);
                            if (p.Load(filename))
                            {
                                RpfStats stats = new RpfStats();

                                // Resource and file flags are checked independently, so an entry
                                // may add to both, one or neither; e.g. a resource entry named
                                // "car.xft" adds 1 to numResource and 1 to numFragment.
                                foreach (PackEntry pe in p.Entries)
                                {
                                    if (pe.IsResource)
                                        stats.numResource++;
                                    if (pe.IsFile)
                                        stats.numFile++;

                                    // The else-if chain counts an entry under at most one type,
                                    // tried in the order drawable, fragment, drawdict, TXD.
                                    if (IsDrawable(pe.Name))
                                        stats.numDrawable++;
                                    else if (IsFragment(pe.Name))
                                        stats.numFragment++;
                                    else if (IsDrawDict(pe.Name))
                                        stats.numDrawDict++;
                                    else if (IsTXD(pe.Name))
                                        stats.numTXD++;
                                }
                                rpfData.Add(filename, stats);
                            }
                            else
                            {
                                LogFactory.ApplicationLog.Error("Failed to load RPF: {0}",
                                    filename);
                                // Recording zeros keeps failed RPFs visible in the output rather
                                // than silently missing.
                                rpfData.Add(filename, new RpfStats());
                            }
                        }
                        catch (Exception ex)
                        {
                            // Any exception from Load or from the duplicate-key Add lands here,
                            // and that file gets no new row.
                            LogFactory.ApplicationLog.Exception(
                                ex, "Error reading RPF: {0}", filename);
                        }
                    }

                    /* 
                     * Write out our data into as a CSV. Ultimately we will likely be
                     * displaying something in Excel but let's have a flat file for all
                     * the data.
                     */
                    using (StreamWriter sw = new StreamWriter(outputFilename))
                    {
                        // Column order here must match the argument order in the row write below,
                        // where TXD comes before DrawDict.
                        sw.WriteLine("Filename,Resources,Files,Drawables,"
                            + "Fragments,TXD,DrawDict");
                        foreach (KeyValuePair<String, RpfStats> entry in rpfData)
                        {
                            RpfStats stats = entry.Value;
                            sw.WriteLine("{0},{1},{2},{3},{4},{5},{6}",
                                entry.Key,
                                stats.numResource,
                                stats.numFile,
                                stats.numDrawable,
                                stats.numFragment,
                                stats.numTXD,
                                stats.numDrawDict
                                );
                        }
                    }
                }
                catch (Exception ex)
                {    
                    // Reached if writing the CSV throws; this ends stats mode without a complete
                    // file.
                    LogFactory.ApplicationLog.Exception(
                        ex, "Unhandled exception");
                }
            }
            else if (opts.HasOption(OPT_COMPARE_DIRECTORY_1) && 
                     opts.HasOption(OPT_COMPARE_DIRECTORY_2))
            {
                // The 'as' cast gives null if the option value is not a string.
                String directory1 = opts[OPT_COMPARE_DIRECTORY_1] as String;
                String directory2 = opts[OPT_COMPARE_DIRECTORY_2] as String;

                List<String> filenames1 = new List<String>();
                List<String> filenames2 = new List<String>();
                
                LogFactory.ApplicationLog.Message(
                    "Finding all RPFs in {0}", directory1);
                // Relative directories resolve against the current working directory.
                String fullPath = Path.GetFullPath(directory1);
                String[] files = Directory.GetFiles(fullPath, "*.rpf",
                    SearchOption.AllDirectories);
                filenames1.AddRange(files);

                LogFactory.ApplicationLog.Message(
                    "Finding all RPFs in {0}", directory2);
                fullPath = Path.GetFullPath(directory2);
                files = Directory.GetFiles(fullPath, "*.rpf",
                    SearchOption.AllDirectories);
                filenames2.AddRange(files);
                
                try
                {
                    // Opened in append mode, so the header lands first only when the earlier
                    // delete succeeded or no file existed.
                    using (StreamWriter sw = new StreamWriter(outputFilename, true))
                    {
                        sw.WriteLine("RPF Name,Unique Files");
                    }
                    
                    // Only RPFs in the first tree that have a counterpart with the same file name
                    // are compared; subdirectories are ignored, and Equals is case-sensitive.
                    foreach (String filename1 in filenames1)
                    {
                        String relFilename = Path.GetFileName(filename1);
                        List<String> others = filenames2.Where(f => 
                            Path.GetFileName(f).Equals(relFilename)).ToList();
                        if (others.Any())
                        {
                            // With several same-named files in the second tree, only the first
                            // match found is used.
                            String other = others.First();

                            List<String> contentsDifference1 = new List<String>();
                            List<String> contentsDifference2 = new List<String>();

                            try
                            {
                                LogFactory.ApplicationLog.Message("Loading {0}", filename1);
                                LogFactory.ApplicationLog.Message("Loading {0}", other);
                                R.Packfile p1 = new R.Packfile();
                                R.Packfile p2 = new R.Packfile();


                                // The && short-circuits, so p2 is not loaded when p1 fails; both
                                // must load for a row to be written.
                                if (p1.Load(filename1) && p2.Load(other))
                                {
                                    
                                    var query1 = from entry in p1.Entries
                                              select entry.Name;
                                    var query2 = from entry in p2.Entries
                                              select entry.Name;
                                    IList<String> result1 = query1.ToList();
                                    IList<String> result2 = query2.ToList();


                                    // Except is a set difference that also drops duplicates; e.g.
                                    // result1 {a,b,c} and result2 {b,c,d,d} give
                                    // contentsDifference2 {d}.
                                    contentsDifference1 = result1.Except(result2).ToList();
                                    contentsDifference2 = result2.Except(result1).ToList();


                                    // Each pair reopens the file in append mode, so rows build up
                                    // in the order of filenames1.
                                    using (StreamWriter sw = new StreamWriter(outputFilename, true))
                                    {
                                        // Row layout: path of the second-tree RPF, the count of
                                        // names only it has, then each such name as an extra
                                        // column, ended with a bare "\n".
                                        sw.Write("{0},{1}", other, contentsDifference2.Count);
                                        foreach (String filename in contentsDifference2)
                                        {
                                            sw.Write(",{0}",filename);
                                        }
                                        sw.Write("\n");
                                    }
                                }
                                else
                                {
                                    // Both paths are logged even if only one of them failed to
                                    // load.
                                    LogFactory.ApplicationLog.Error("Failed to load RPF(s): {0} | {1}",
                                        filename1, other);

                                }
                            }
                            catch (Exception ex)
                            {
                                // Exceptions while loading or writing one pair are logged and the
                                // loop moves on to the next RPF.
                                LogFactory.ApplicationLog.Exception(
                                    ex, "Error reading RPF(s): {0} | {1}", filename1, other);
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    // Reached if appending the header row throws; no pairs are compared after
                    // that.
                    LogFactory.ApplicationLog.Exception(
                                ex, "Unhandled exception");
                }
            }
            else
            {
                // The compare flag without both directories writes nothing, though any existing
                // output file has already been deleted.
                LogFactory.ApplicationLog.Message("Directory1 and Directory2 must "
                    + "both be specified for compare to work");
            }
            // Reached by every branch, since each branch handles its own exceptions.
            LogFactory.ApplicationShutdown(LogFactory.ShutdownMode.Default);
        }

        /// <summary>
        /// The four helpers differ only in the pattern they test; their order of use in the entry
        /// loop sets which type wins when a name matches more than one pattern.
        /// </summary>
        private static bool IsDrawable(String filename)
        {
            return (drawableWc.IsMatch(filename));
        }

        private static bool IsFragment(String filename)
        {
            return (fragmentWc.IsMatch(filename));
        }

        private static bool IsDrawDict(String filename)
        {
            return (drawDictWc.IsMatch(filename));
        }

        private static bool IsTXD(String filename)
        {
            return (txdWc.IsMatch(filename));
        }
    }
    
} // RpfStatsDump namespace
