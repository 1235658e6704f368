/*
 * Loads id-to-text translations from brace-delimited text files and looks them up by trimmed id.
 * Reload scans Localization folders under the working path, or one level up if nothing was found,
 * reading the shared folder before the current language's so later files overwrite earlier ids,
 * then raises LanguageChanged. Translate returns the id itself when no entry exists; Assign sets
 * one directly.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Game
{
	static class Localization
	{
		public static readonly bool FromSheet = false;

		static readonly Dictionary<string, string> translations = new Dictionary<string, string>();

		public static Action LanguageChanged = null;

		static Localization()
		{
			if (translations.Count > 0)
			{
				FromSheet = true;
			}
			else
			{
				Reload();
			}
		}

		public static void Reload()
		{
			if (!FromSheet)
			{
				// Clearing first means a file reload also drops entries set through Assign.
				translations.Clear();

				// The parent-folder prefix is used only when the first prefix loaded nothing,
				// because of the Count check.
				foreach (string prefix in new[] {"", "..\\"})
				{
					if (translations.Count == 0)
					{
						foreach (string language in new[] { "", ((GameApp)Game.Instance).Language})
						{
							foreach (string localizationFile in Game.Instance.GetFiles(prefix + language + "Localization\\", "txt"))
							{
								// Preloading is set just around this load; the raw bytes are
								// decoded as UTF-8.
								Game.Instance.Preloading = ""; byte[] data = Game.Instance.ContentLoad<byte[]>(localizationFile); Game.Instance.Preloading = null;
								string text = Encoding.UTF8.GetString(data, 0, data.Length);

								// bracket is nesting depth, -1 meaning outside braces; first marks
								// the outermost opening brace; id holds a key awaiting its value.
								int bracket = -1;
								int index = 0;
								int first = -1;
								string id = null;

								// Outermost groups alternate key then value, e.g. "{Start} {Begin
								// game}" stores Start -> Begin game; nested braces stay in the
								// text, empty groups are skipped, stray closers clamp back to -1.
								foreach (char c in text)
								{
									if (c == '{')
									{
										bracket++;
										if (bracket == 0)
										{
											first = index;
										}
									}

									if (c == '}')
									{
										if (bracket == 0)
										{
											string line = text.Substring(first + 1, index - first - 1).Trim();
											if (!string.IsNullOrEmpty(line))
											{
												if (string.IsNullOrEmpty(id))
												{
													id = line;
												}
												else
												{
													translations[id] = line;
													id = null;
												}
											}
										}
										bracket--;
									}

									if (bracket <= -1)
									{
										bracket = -1;
									}

									index++;
								}

								// Covers a last value with no closing brace, e.g. "{Start} {Begin"
								// stores Start -> Begin.
								if (!string.IsNullOrEmpty(id))
								{
									translations[id] = text.Substring(first + 1, index - first - 1).Trim();
								}
							}
						}
					}
				}

				// Subscribers are notified once after all folders are read.
				if (LanguageChanged != null)
				{
					LanguageChanged();
				}
			}
		}

		public static void Assign(string id, string content)
		{
			// Trimmed key matches Translate's lookup; a later file reload clears it.
			translations[id.Trim()] = content;
		}

		public static string Translate(string id)
		{
			// Null or empty ids return unchanged; otherwise an id without entry comes back
			// trimmed, e.g. " Start " gives "Start".
			if (!string.IsNullOrEmpty(id))
			{
				id = id.Trim();

				string translated = null;
				if (translations.TryGetValue(id, out translated))
				{
					id = translated;
				}
			}

			return id;
		}
	}
}
