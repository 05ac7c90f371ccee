/*
 * Turns a tracked window's title into a document group and document name, using tab-separated
 * regex rules read from a local rules file and a common rules file. The rules are parsed lazily on
 * first lookup. Reading the local path also starts a watcher on that file, and a change clears the
 * parsed rules so the next lookup reparses both files. GetDocument tries the recent-file cache
 * first, then each rule for the process in order, and optionally asks the jump-list retriever for
 * the real file path. A single lock serialises lookups, reloads and disposal.
 */
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.CacheOnly, CallOrder = 11)]
public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
{
    /// <summary>
    /// One parsed line of a rules file; any optional field is null when its column is missing or
    /// blank.
    /// </summary>
    private class WindowTitleRule
    {
        public string ProcessName { get; set; }

        public string TitlePattern { get; set; }

        public string DocumentPattern { get; set; }

        public string TitleReplacement { get; set; }

        public string DocumentReplacement { get; set; }
    }

    #region Fields

    private readonly string CommonRulesDir;
    private readonly string LocalRulesDir;

    private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
    private readonly RecentFileCache recentFileCache;
    private CustomTitleFileWatcher _customTitleFileWatcher;
    private string _localRulesFilePath;
    private string _commonRulesFilePath;
    /// <summary>
    /// Null means the rules are not loaded yet, or were cleared by a watcher change and must be
    /// reparsed on next access.
    /// </summary>
    private WindowTitleRule[] _entities;

    /// <summary>
    /// Shared by GetDocument, Dispose and the watcher's Changed handler, so the rule array is never
    /// cleared while a lookup is iterating it.
    /// </summary>
    private readonly object _locker = new();

    #endregion

    #region Constructors

    public CustomTitleRetreiver(string commonRulesDir, string localRulesDir, JumpListRecentFileRetriever jumpListRecentFileRetriever)
    {
        CommonRulesDir = commonRulesDir;
        LocalRulesDir = localRulesDir;
        _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        recentFileCache = new RecentFileCache();
    }

    #endregion

    #region Properties

    private string LocalRulesFilePath
    {
        get
        {
            // The field is assigned before InitFileWatcher runs because InitFileWatcher reads this
            // property again; with the field set, that read returns at once instead of recursing.
            if (_localRulesFilePath == null)
            {
                _localRulesFilePath = GetLocalRulesFilePath();

                InitFileWatcher();
            }

            return _localRulesFilePath;
        }
    }

    private string CommonRulesFilePath
    {
        get
        {
            return _commonRulesFilePath ??= GetCommonRulesFilePath();
        }
    }

    private WindowTitleRule[] Entities
    {
        get
        {
            // Local rules come first, so they are tried before common rules. WindowTitleRule has
            // no equality override, so Union compares by reference and keeps every parsed rule
            // from both files.
            return _entities ??= [.. ParseEntities(LocalRulesFilePath).Union(ParseEntities(CommonRulesFilePath))];
        }
    }

    #endregion

    public string GetCommonRulesFilePath()
    {
        return Path.Combine(this.CommonRulesDir, "CustomTitle", "CustomTitleRules.txt");
    }

    public string GetLocalRulesFilePath()
    {
        return Path.Combine(this.LocalRulesDir, "CustomTitle", "CustomTitleRules.txt");
    }

    #region IDocumentRetreiver implementation

    public DocumentInfo GetDocument(ApplicationInfo application)
    {
        lock (_locker)
        {
            // Reading Entities here triggers the lazy parse, and on the very first call it also
            // starts the file watcher.
            if (Entities != null)
            {
                // try to get document from cache
                var cachedDocument = recentFileCache.GetOrClearFromCache(application);
                if (cachedDocument != null)
                {
                    return cachedDocument;
                }

                // Process names are compared case-insensitively, and rules are tried in file order
                // until one yields a non-empty group name.
                foreach (var entity in Entities.Where(x => string.Equals(application.ProcessName, x.ProcessName, StringComparison.InvariantCultureIgnoreCase)))
                {
                    var documentGroupName = "";
                    var documentName = "";

                    // With a replacement, the result is the whole title with each match rewritten,
                    // so any unmatched text stays in it. A rule whose pattern does not match is
                    // skipped.
                    if (entity.TitleReplacement != null)
                    {
                        if (!TryGetGroup(application.WindowTitle, entity.TitlePattern, entity.TitleReplacement, out var v))
                        {
                            continue;
                        }

                        documentGroupName = v;
                    }
                    else
                    {
                        // Without a replacement, the first non-empty trimmed capture group of the
                        // first match is used. For example, "Report.docx - Word" with "^(.*) -
                        // Word$" gives "Report.docx". A pattern with no groups leaves the name
                        // empty, and the rule then falls through.
                        var regexResult = Regex.Match(application.WindowTitle, entity.TitlePattern);
                        if (regexResult.Success && regexResult.Groups.Count >= 2)
                        {
                            for (var i = 1; i < regexResult.Groups.Count; i++)
                            {
                                documentGroupName = regexResult.Groups[i].ToString().Trim();

                                if (!string.IsNullOrEmpty(documentGroupName))
                                {
                                    break;
                                }
                            }
                        }
                    }

                    if (entity.DocumentPattern != null)
                    {
                        if (entity.DocumentReplacement != null)
                        {
                            if (!TryGetGroup(application.WindowTitle, entity.DocumentPattern, entity.DocumentReplacement, out var v))
                            {
                                continue;
                            }

                            documentName = v;
                        }
                        else
                        {
                            var regexResult = Regex.Match(application.WindowTitle, entity.DocumentPattern);
                            if (regexResult.Success && regexResult.Groups.Count >= 2)
                            {
                                for (var i = 1; i < regexResult.Groups.Count; i++)
                                {
                                    documentName = regexResult.Groups[i].ToString().Trim();

                                    if (!string.IsNullOrEmpty(documentName))
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // With no document pattern, the document name is the same as the group
                        // name.
                        documentName = documentGroupName;
                    }

                    // An empty group name means this rule produced nothing, so the loop moves to
                    // the next matching rule.
                    if (!string.IsNullOrEmpty(documentGroupName))
                    {
                        if (_jumpListRecentFileRetriever.IsEnabled)
                        {
                            // The recent file path, when found, replaces the regex-derived
                            // document name.
                            var (recentFilePath, matchByProcessAndExe) = _jumpListRecentFileRetriever.GetRecentFilePathDocument(documentGroupName, application.ProcessId.Value);

                            var document = new DocumentInfo
                                           {
                                               DocumentGroupName = documentGroupName,
                                               DocumentName = recentFilePath ?? documentName,
                                               DocumentType = nameof(JumpListDocStats)
                                           };

                            // if found by process id, add to cache
                            if (matchByProcessAndExe
                                && (recentFilePath != null || recentFileCache.CheckJumpListFileRetryExceeded(true)))
                            {
                                // A result is cached only when the jump-list match was by process
                                // and exe and either a path was found or the retry check returns
                                // true. Otherwise it is returned uncached, so the next call asks
                                // the jump list again.
                                recentFileCache.Cache(application, document);
                            }

                            return document;
                        }
                        else
                        {
                            var document = new DocumentInfo { DocumentGroupName = documentGroupName, DocumentName = documentName, DocumentType = nameof(JumpListDocStats) };

                            // Without the jump list the regex result is final, so it is always
                            // cached.
                            recentFileCache.Cache(application, document);

                            return document;
                        }
                    }
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Replaces every regex match in the input with the replacement pattern.
    /// </summary>
    /// <returns>True when at least one match was replaced.</returns>
    private bool TryGetGroup(string input, string patternToSearch, string replacePattern, out string result)
    {
        var replaceCount = 0;
        // The evaluator runs once per match, which lets the count distinguish "no match" from a
        // replacement that happens to equal the input. m.Result expands references such as $1 in
        // the replacement.
        result = Regex.Replace(input, patternToSearch, m =>
        {
            replaceCount++;
            return m.Result(replacePattern);
        });

        return replaceCount > 0;
    }

    #endregion

    #region Methods

    public void Dispose()
    {
        lock (_locker)
        {
            DisposeFileWatcher();
        }
    }

    private void InitFileWatcher()
    {
        try
        {
            // Any previous watcher is detached first so only one watcher raises Changed.
            DisposeFileWatcher();

            _customTitleFileWatcher = new CustomTitleFileWatcher(LocalRulesFilePath);
            _customTitleFileWatcher.Changed += _customTitleFileWatcher_Changed;
            _customTitleFileWatcher.Start();
        }
        catch (Exception x)
        {
            // A watcher failure is only logged; rules still load, but edits to the file are not
            // picked up.
            ApplicationLog.WriteError(x);
        }
    }

    private void DisposeFileWatcher()
    {
        if (_customTitleFileWatcher != null)
        {
            _customTitleFileWatcher.Changed -= _customTitleFileWatcher_Changed;
            _customTitleFileWatcher.Stop();
            _customTitleFileWatcher = null;
        }
    }

    private void _customTitleFileWatcher_Changed(object sender, EventArgs args)
    {
        lock (_locker)
        {
            // Only the cache of parsed rules is reset; the watcher and file paths stay as they
            // are.
            _entities = null;
        }
    }

    private static WindowTitleRule[] ParseEntities(string path)
    {
        try
        {
            var text = "";
            // A missing file leaves text empty, which splits into a single blank line with no tab
            // and so yields no rules.
            IOHelper.PerformIOActionWithRetry(() =>
            {
                if (File.Exists(path))
                {
                    text = File.ReadAllText(path, System.Text.Encoding.UTF8);
                }
            });

            // A line is kept only when it does not start with "#" and has a tab after at least one
            // character, which guarantees columns 0 and 1 exist. Columns 4, 6 and 7 are optional;
            // columns 2, 3 and 5 are ignored. Lines are split on Environment.NewLine only.
            return [.. text.Split([Environment.NewLine], StringSplitOptions.None).Where(x => !x.StartsWith("#") && x.IndexOfAny(['\t']) > 0).Select(x =>
            {
                var rule = x.Split('\t');
                return new WindowTitleRule
                       {
                           ProcessName = rule[0].Trim(),
                           TitlePattern = rule[1].Trim(),
                           DocumentPattern = GetTrimmedField(rule, 4),
                           TitleReplacement = GetTrimmedField(rule, 7),
                           DocumentReplacement = GetTrimmedField(rule, 6)
                       };
            })];
        }
        catch (Exception x)
        {
            ApplicationLog.WriteError(x);

            // A read or parse error gives an empty rule set for that file rather than failing the
            // lookup.
            return [];
        }
    }

    internal static string GetTrimmedField(string[] rule, int index)
    {
        // A line with fewer columns than the index yields null, the same as a blank column, so
        // callers treat both as "not set".
        if (rule.Length <= index)
        {
            return null;
        }

        var result = rule[index]?.Trim();

        if (string.IsNullOrEmpty(result))
        {
            return null;
        }

        return result;
    }

    #endregion
}
