/*
 * Maps a tracked window title to a document group and name using tab-separated rules read from a
 * local and a common rules file. GetDocument keeps only the rules for the window's process. For
 * each one it takes the group and name either from a regex replacement or from the first non-empty
 * capture group, and it returns the first rule that yields a group. Rules are loaded lazily into
 * allRules. A file watcher on the local file nulls allRules so that the next call rereads both
 * files. Results pass through a recent-file cache, and one lock guards lookup, reload and Dispose.
 */
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Plugins.CustomTitle
{
	[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.None, CallOrder = 11)]
	public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
	{
		private readonly string commonRulesDir;
		private readonly string localRulesDir;
		private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
		private readonly RecentFileCache recentFileCache;
		private CustomTitleFileWatcher fileWatcher;

		private string localRulesFilePath;
		private string commonRulesFilePath;

		private readonly object lockingObject = new object();

		/// <summary>
		/// The first read also starts the watcher. The backing field is assigned before
		/// SubscribeForFileChanges reads this property again, so that call does not recurse.
		/// </summary>
		private string LocalRulesFilePath
		{
			get
			{
				if (localRulesFilePath == null)
				{
					localRulesFilePath = GetLocalRulesFilePath();
					SubscribeForFileChanges();
				}
				return localRulesFilePath;
			}
		}

		private string CommonRulesFilePath
		{
			get
			{
				return commonRulesFilePath ?? (commonRulesFilePath = GetCommonRulesFilePath());
			}
		}

		private Rule[] allRules;
		private Rule[] AllRules
		{
			get
			{
				// Local rules come first in the array, so they are tried before common rules.
				return allRules ?? (allRules = GetRulesForItem(LocalRulesFilePath).Union(GetRulesForItem(CommonRulesFilePath)).ToArray());
			}
		}

		public string GetCommonRulesFilePath()
		{
			return Path.Combine(commonRulesDir, "Rules.txt");
		}
		public string GetLocalRulesFilePath()
		{
			return Path.Combine(localRulesDir, @"Plugin_CustomTitle\Rules.txt");
		}

		public CustomTitleRetreiver(string commonRulesDir, string localRulesDir, JumpListRecentFileRetriever jumpListRecentFileRetriever)
		{
			this.commonRulesDir = commonRulesDir;
			this.localRulesDir = localRulesDir;
			this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
			recentFileCache = new RecentFileCache();
		}

		public DocumentInfo GetDocument(ApplicationInfo application)
		{
			lock (lockingObject)
			{
				if (AllRules != null)
				{
					// A cached result for this application wins over evaluating the rules.
					var cached = recentFileCache.GetOrClearFromCache(application);
					if (cached != null)
						return cached;

					// The process name must equal the rule's name, ignoring case.
					foreach (var rule in AllRules.Where(r => string.Equals(application.ProcessName, r.ProcessName, StringComparison.InvariantCultureIgnoreCase)))
					{
						string documentGroupName = "", documentName = "";
						// In replacement form the rule is skipped when its pattern does not match
						// the title at all.
						if (rule.GroupReplacement != null)
						{
							// Обработка случая когда title.Replace.
							if (!TryRemove(application.WindowTitle, rule.GroupPattern, rule.GroupReplacement, out var groupName))
								continue;
							documentGroupName = groupName;
						}
						else
						{
							// Обработка случая когда title.Match
							var m = Regex.Match(application.WindowTitle, rule.GroupPattern);
							if (m.Success && m.Groups.Count >= 2)
							{
								for (int i = 1; i < m.Groups.Count; i++)
								{
									documentGroupName = m.Groups[i].ToString().Trim();
									if (!string.IsNullOrEmpty(documentGroupName)) break;
								}
							}
						}
						if (rule.NamePattern != null)
						{
							if (rule.NameReplacement != null)
							{
								if (!TryRemove(application.WindowTitle, rule.NamePattern, rule.NameReplacement, out var name))
									continue;
								documentName = name;
							}
							else
							{
								var m = Regex.Match(application.WindowTitle, rule.NamePattern);
								if (m.Success && m.Groups.Count >= 2)
								{
									for (int i = 1; i < m.Groups.Count; i++)
									{
										documentName = m.Groups[i].ToString().Trim();
										if (!string.IsNullOrEmpty(documentName)) break;
									}
								}
							}
						}
						else
						{
							// Without a name pattern, the document name repeats the group.
							documentName = documentGroupName;
						}

						// A rule that produced no group does not end the search; the next matching
						// rule is tried.
						if (!string.IsNullOrEmpty(documentGroupName))
						{
							if (jumpListRecentFileRetriever.IsEnabled)
							{
								var (fileName, wasCached) = jumpListRecentFileRetriever.GetRecentFilePathDocument(documentGroupName, application.ProcessId!.Value);
								var outputDocument = new DocumentInfo
								{
									DocumentGroupName = documentGroupName,
									DocumentName = fileName ?? documentName,
									DocumentType = "Title",
								};
								// When the jump list found no file, the result is cached only if
								// CheckJumpListFileRetryExceeded(true) returns true. Otherwise
								// later calls repeat the lookup.
								if (wasCached)
								{
									if (!(fileName == null && !recentFileCache.CheckJumpListFileRetryExceeded(true)))
										recentFileCache.Cache(application, outputDocument);
								}
								return outputDocument;
							}

							var doc = new DocumentInfo
							{
								DocumentGroupName = documentGroupName,
								DocumentName = documentName,
								DocumentType = "Title",
							};
							recentFileCache.Cache(application, doc);
							return doc;
						}
					}
				}
				return null;
			}
		}

		/// <summary>
		/// A match evaluator counts the matches and expands substitutions through m.Result. For
		/// example, the title "a - b" with pattern (.*) - .* and replacement $1 gives "a" and
		/// returns true.
		/// </summary>
		private bool TryRemove(string windowTitle, string pattern, string replace, out string result)
		{
			int count = 0;
			result = Regex.Replace(windowTitle, pattern, m =>
			{
				count++;
				return m.Result(replace);
			});
			return count > 0;
		}

		public void Dispose()
		{
			lock (lockingObject)
			{
				UnsubscribeFromFileChanges();
			}
		}

		private void SubscribeForFileChanges()
		{
			try
			{
				// Any earlier watcher is released first, so only one stays subscribed.
				UnsubscribeFromFileChanges();
				fileWatcher = new CustomTitleFileWatcher(LocalRulesFilePath);
				fileWatcher.Changed += OnFileChanged;
				fileWatcher.Start();
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
			}
		}
		private void UnsubscribeFromFileChanges()
		{
			if (fileWatcher != null)
			{
				fileWatcher.Stop();
				fileWatcher.Changed -= OnFileChanged;
				fileWatcher = null;
			}
		}
		private void OnFileChanged(object sender, EventArgs e)
		{
			// Clearing the array under the lock makes the next GetDocument reload both files.
			lock (lockingObject)
			{
				// При любом изменении просто загружаем новые настройки, чтобы потом не возиться с различными состояниями.
				allRules = null;
			}
		}

		/// <summary>
		/// Reads one rule per line. Lines starting with "--" are skipped, and a line must contain a
		/// tab after its first character. Columns 0 and 1 give the process and group pattern, 4 the
		/// name pattern, and 6 and 7 the group and name replacements. A missing file yields no
		/// rules, and any read or parse error is logged and also yields an empty array.
		/// </summary>
		private static Rule[] GetRulesForItem(string fileName)
		{
			try
			{
				string content = "";
				IOHelper.PerformIOActionWithRetry(() =>
				{
					if (File.Exists(fileName))
					{
						content = File.ReadAllText(fileName, Encoding.UTF8);
					}
				});
				return content.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
					.Where(s => !s.StartsWith("--") && s.IndexOfAny(new[] { '\t' }) > 0)
					.Select(s =>
					{
						string[] tokens = s.Split('\t');
						return new Rule()
						{
							ProcessName = tokens[0].Trim(),
							GroupPattern = tokens[1].Trim(),
							NamePattern = GetPart(tokens, 4),
							GroupReplacement = GetPart(tokens, 6),
							NameReplacement = GetPart(tokens, 7),
						};
					})
					.ToArray();
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
				return new Rule[0];
			}
		}

		internal static string GetPart(string[] tokens, int index)
		{
			// Returns null for a missing column or one that is empty after trimming, which
			// GetDocument treats as "not set".
			if (tokens.Length <= index) return null;
			string token = tokens[index]?.Trim();
			if (token != null && !string.IsNullOrEmpty(token)) return token;
			return null;
		}

		private class Rule
		{
			public string ProcessName { get; set; }
			public string GroupPattern { get; set; }
			public string NamePattern { get; set; }
			public string GroupReplacement { get; set; }
			public string NameReplacement { get; set; }
		}
	}
}
