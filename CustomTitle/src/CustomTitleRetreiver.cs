/*
 * Turns a running application's window title into a document group name and document name, using
 * tab-separated regex rules read from a local and a common rules file. GetDocument runs under a
 * lock. The Rules property loads and merges both files on first use, and the first read of the
 * local path starts a file watcher whose change event drops the loaded rules so the next call
 * rereads them. A recent-file cache is checked before any rule is tried. Results may get a file
 * path from a jump-list lookup before being cached and returned.
 */
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;

namespace Plugins.CustomTitle;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.WindowTitleMatters, CallOrder = 11)]
public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
{
    /// <summary>
    /// One rule is one non-comment line of a rules file. The columns are process name, title
    /// pattern, fallback pattern, title replacement and fallback replacement, and the last three
    /// are optional.
    /// </summary>
    private class WindowTitleRule
    {
        public string ProcessName { get; set; }
        public string TitlePattern { get; set; }
        public string FallbackPattern { get; set; }
        public string TitleReplacement { get; set; }
        public string FallbackReplacement { get; set; }
    }

    private readonly string m_commonRulesDir;
    private readonly string m_localRulesDir;
    private readonly JumpListRecentFileRetriever m_jumpListRecentFileRetriever;
    private readonly RecentFileCache m_recentFileCache;
    private readonly object m_locker = new object();
    private CustomTitleFileWatcher m_fileWatcher;
    private string m_localFile = null;
    private string m_commonFile = null;
    private WindowTitleRule[] m_rules = null;

    /// <summary>
    /// m_localFile is assigned before StartFileWatching runs. StartFileWatching reads this property
    /// again, and because the field is already set, that read does not re-enter the branch and
    /// start a second watcher.
    /// </summary>
    private string RulesFilePath
    {
        get
        {
            if (m_localFile == null)
            {
                m_localFile = GetLocalRulesFilePath();
                StartFileWatching();
            }
            return m_localFile;
        }
    }
    private string CommonRulesFilePath
    {
        get
        {
            return m_commonFile = m_commonFile ?? GetCommonRulesFilePath();
        }
    }
    /// <summary>
    /// Local rules come before common ones in the array, so for the same process they are tried
    /// first. OnChanged resets the field to null, which makes the next read reload both files.
    /// </summary>
    private WindowTitleRule[] Rules
    {
        get
        {
            return m_rules = m_rules ?? ReadRules(RulesFilePath).Union(ReadRules(CommonRulesFilePath)).ToArray();
        }
    }
    public string GetCommonRulesFilePath()
    {
        return Path.Combine(m_commonRulesDir, "CustomTitle Rules.txt");
    }
    public string GetLocalRulesFilePath()
    {
        return Path.Combine(m_localRulesDir, "CustomTitle Rules.txt");
    }

    public CustomTitleRetreiver(string commonRulesDir, string localRulesDir, JumpListRecentFileRetriever jumpListRecentFileRetriever)
    {
        m_commonRulesDir = commonRulesDir;
        m_localRulesDir = localRulesDir;
        m_jumpListRecentFileRetriever = jumpListRecentFileRetriever;
        m_recentFileCache = new RecentFileCache();
    }

    public DocumentInfo GetDocument(ApplicationInfo application)
    {
        lock (m_locker)
        {
            if (Rules != null)
            {
                // A cache hit returns at once, without evaluating any rule against the current
                // title.
                var cachedDocumentInfo = m_recentFileCache.GetOrClearFromCache(application);
                if (cachedDocumentInfo != null)
                {
                    return cachedDocumentInfo;
                }

                // Only rules whose process name matches, ignoring case, are tried, in file order.
                // The first rule that yields a non-empty group name decides the result.
                foreach (WindowTitleRule rule in Rules.Where(rule => string.Equals(application.ProcessName, rule.ProcessName, StringComparison.OrdinalIgnoreCase)))
                {
                    string documentGroupName = "";
                    string documentName = "";

                    if (rule.TitleReplacement != null)
                    {
                        // With a replacement, the whole title is rewritten. For example, title
                        // "Report.docx - Word" with pattern "(.*) - Word" and replacement "$1"
                        // gives "Report.docx". If the pattern does not match, this rule is
                        // skipped.
                        if (!SubstituteToFilename(application.WindowTitle, rule.TitlePattern, rule.TitleReplacement, out string substitutedDocumentGroupName))
                        {
                            continue;
                        }
                        documentGroupName = substitutedDocumentGroupName;
                    }
                    else
                    {
                        Match titleMatch = Regex.Match(application.WindowTitle, rule.TitlePattern);
                        // Groups.Count of at least 2 means the pattern has a capture group. The
                        // loop keeps the first capture that is non-empty after trimming. If every
                        // capture is blank, the group name stays empty and the rule is passed over
                        // at the check below.
                        if (titleMatch.Success && titleMatch.Groups.Count >= 2)
                        {
                            for (int i = 1; i < titleMatch.Groups.Count; i++)
                            {
                                documentGroupName = titleMatch.Groups[i].ToString().Trim();
                                if (!String.IsNullOrEmpty(documentGroupName))
                                {
                                    break;
                                }
                            }
                        }
                    }

                    if (rule.FallbackPattern != null)
                    {
                        if (rule.FallbackReplacement != null)
                        {
                            // A fallback pattern that has a replacement but fails to match skips
                            // the whole rule, even when the title pattern matched.
                            if (!SubstituteToFilename(application.WindowTitle, rule.FallbackPattern, rule.FallbackReplacement, out string substitutedDocumentName))
                            {
                                continue;
                            }
                            documentName = substitutedDocumentName;
                        }
                        else
                        {
                            Match fallbackMatch = Regex.Match(application.WindowTitle, rule.FallbackPattern);
                            if (fallbackMatch.Success && fallbackMatch.Groups.Count >= 2)
                            {
                                for (int i = 1; i < fallbackMatch.Groups.Count; i++)
                                {
                                    documentName = fallbackMatch.Groups[i].ToString().Trim();
                                    if (!String.IsNullOrEmpty(documentName))
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Without a fallback pattern, the document name is the same as the group
                        // name.
                        documentName = documentGroupName;
                    }

                    if (!string.IsNullOrEmpty(documentGroupName))
                    {
                        DocumentInfo documentInfo;

                        // The jump-list lookup uses the group name and the process id. A returned
                        // path replaces the document name, and otherwise the regex-derived name is
                        // kept.
                        if (m_jumpListRecentFileRetriever.IsEnabled)
                        {
                            (var jumpListFilePath, var found) = m_jumpListRecentFileRetriever.GetRecentFilePathDocument(documentGroupName, (int)application.ProcessId!);

                            documentInfo = new DocumentInfo
                            {
                                DocumentGroupName = documentGroupName,
                                DocumentName = jumpListFilePath ?? documentName,
                                DocumentType = "document"
                            };

                            // A jump-list result is cached only when the lookup reports found and
                            // either a path came back or the retry check reports its limit is
                            // exceeded. If neither holds, nothing is cached, so a later call
                            // repeats the lookup.
                            if (found)
                            {
                                if (jumpListFilePath != null
                                    || m_recentFileCache.CheckJumpListFileRetryExceeded(true))
                                {
                                    m_recentFileCache.Cache(application, documentInfo);
                                }
                            }
                        }
                        else
                        {
                            documentInfo = new DocumentInfo
                            {
                                DocumentGroupName = documentGroupName,
                                DocumentName = documentName,
                                DocumentType = "document"
                            };

                            m_recentFileCache.Cache(application, documentInfo);
                        }

                        return documentInfo;
                    }
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Regex.Replace returns the input unchanged when nothing matches, so the evaluator counts
    /// matches to tell that case apart. match.Result expands references such as $1 in the output
    /// pattern.
    /// </summary>
    private bool SubstituteToFilename(string input, string regex, string output, out string result)
    {
        int nMatch = 0;
        result = Regex.Replace(input, regex,
            match =>
            {
                nMatch++;
                return match.Result(output);
            });
        return nMatch > 0;
    }

    /// <summary>
    /// Taking the lock keeps the watcher from being stopped while GetDocument or OnChanged is
    /// running.
    /// </summary>
    public void Dispose()
    {
        lock (m_locker)
        {
            StopFileWatching();
        }
    }
    /// <summary>
    /// Stopping any existing watcher first means repeated starts leave only one subscription. A
    /// failure is only logged, and the rules then still load but are not reloaded when the file
    /// changes.
    /// </summary>
    private void StartFileWatching()
    {
        try
        {
            StopFileWatching();

            m_fileWatcher = new CustomTitleFileWatcher(RulesFilePath);
            m_fileWatcher.Changed += OnChanged;
            m_fileWatcher.Start();
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
        }
    }
    private void StopFileWatching()
    {
        if (m_fileWatcher != null)
        {
            m_fileWatcher.Stop();
            m_fileWatcher.Changed -= OnChanged;
            m_fileWatcher = null;
        }
    }
    /// <summary>
    /// Only the loaded rules are cleared here. Reloading waits for the next GetDocument call, and
    /// entries already in the recent-file cache are left as they are.
    /// </summary>
    private void OnChanged(object sender, EventArgs e)
    {
        lock (m_locker)
        {
            m_rules = null;
        }
    }
    /// <summary>
    /// A missing file leaves the text empty and gives no rules. Any exception is logged and also
    /// yields an empty array, so the other file's rules still apply.
    /// </summary>
    private static WindowTitleRule[] ReadRules(string path)
    {
        try
        {
            string allrules = "";
            IOHelper.PerformIOActionWithRetry(() =>
            {
                if (File.Exists(path))
                {
                    allrules = File.ReadAllText(path, System.Text.Encoding.UTF8);
                }
            });
            // Lines are split on Environment.NewLine only, and blank lines are dropped.
            string[] lines = allrules.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            // Lines starting with "#" are skipped. A line must contain a tab after its first
            // character, which guarantees that columns 0 and 1 exist and that the process name is
            // not empty.
            return lines
                .Where(line => // check if CSV line, i.e. does not start with comment
                    !line.StartsWith("#") && line.IndexOfAny(new[] { '\t' }) > 0)
                .Select(line =>
                {
                    string[] csv = line.Split('\t');
                    return new WindowTitleRule
                    {
                        ProcessName = csv[0].Trim(),
                        TitlePattern = csv[1].Trim(),
                        FallbackPattern = GetRuleColumn(csv, 2),
                        TitleReplacement = GetRuleColumn(csv, 3),
                        FallbackReplacement = GetRuleColumn(csv, 4)
                    };
                }).ToArray();
        }
        catch (Exception ex)
        {
            ApplicationLog.WriteError(ex);
            return new WindowTitleRule[0];
        }
    }

    /// <summary>
    /// A column that is absent, or blank after trimming, becomes null, which switches that optional
    /// part of the rule off. For example, a third column of " " gives a null fallback pattern.
    /// </summary>
    internal static string GetRuleColumn(string[] columns, int index)
    {
        if (columns.Length <= index)
        {
            return null;
        }
        var result = columns[index]?.Trim();
        if (result != null && !string.IsNullOrEmpty(result))
        {
            return result;
        }
        return null;
    }
}
