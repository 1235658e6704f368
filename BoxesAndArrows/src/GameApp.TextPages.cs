/*
 * Splits a block of text into pages of wrapped lines that fit inside a decorative tile, and reads
 * or sets that tile's visibility. GetPages first treats the text as a content file name or a
 * localization sheet key. It rebuilds the loaded text character by character, keeping only
 * characters the font can measure, and cuts it into separator/word pairs. A first pass wraps those
 * pairs against the tile's width less the scaled borders, and a second pass groups the lines into
 * pages by the tile's height. A null tile, null or empty text, or any exception yields null
 * instead of pages.
 */
namespace Game
{
	#region Using

	using System;
	using System.Collections.Generic;
	using Microsoft.Xna.Framework;
	using Microsoft.Xna.Framework.Graphics;

	#endregion

	public partial class GameApp : Game
	{
		#region Variables
		private partial class MultilineTextDisplay
		{
			public static List<List<string>> GetPages(SpriteFont font, Vector2 scale, string text, DecorativeTile decorativeTile, Vector2 leftTopBorder, Vector2 rightBottomBorder)
			{
				// For layers outside the range -10 to 10, the viewport scale of this layer and the
				// next one is forced back to one before any of this layer's transforms are read
				// below.
				if (decorativeTile != null && (decorativeTile.Layer < -10 || decorativeTile.Layer > 10))
				{
					if (Sprite.Layers[decorativeTile.Layer].Viewport.Scale != Vector2.One)
					{
						Sprite.Layers[decorativeTile.Layer].Viewport.Scale = Vector2.One;
						Sprite.Layers[decorativeTile.Layer + 1].Viewport.Scale = Vector2.One;
					}
				}
				try
				{
					if (decorativeTile != null && !string.IsNullOrEmpty(text))
					{
						// Preloading is blanked while content loads and restored in the finally
						// block, which also runs on the normal return.
						var preloading = Game.Instance.Preloading;
						Game.Instance.Preloading = "";
						try
						{
							// A single space skips loading and splits into no words, so the result
							// is one page holding one empty line.
							if (text != " ")
							{
								if (!text.EndsWith(".txt"))
								{
									text += ".txt";
								}
								byte[] content = null;
								if (!Localization.FromSheet)
								{
									string localizedName = ((GameApp)Game.Instance).Language + (text.StartsWith("..\\") ? text.Substring("..\\".Length) : text);
									// The language value is prefixed directly to the name, after
									// any leading "..\\" is removed, and three locations are tried
									// in turn. If all fail and the name is not under the content
									// root directory, the name prefixed with "..\\" is tried.
									content = Game.Instance.ContentLoad<byte[]>("..\\" + localizedName) ?? Game.Instance.ContentLoad<byte[]>(localizedName) ?? Game.Instance.ContentLoad<byte[]>(text);
									if (content == null)
									{
										content = Game.Instance.ContentLoad<byte[]>(text);
										if (content == null && !text.StartsWith(Game.Instance.Content.RootDirectory + '\\'))
										{
											text = "..\\" + text;
											content = Game.Instance.ContentLoad<byte[]>(text);
										}
									}
								}
								else
								{
									if (text.StartsWith("..\\"))
									{
										text = text.Substring("..\\".Length);
									}
									if (text.EndsWith(".txt"))
									{
										text = text.Substring(0, text.Length - ".txt".Length);
									}
									// With sheet localization, the name without "..\\" and ".txt"
									// becomes a key under "FileContent:", and its translation
									// takes the place of the file bytes.
									content = System.Text.Encoding.UTF8.GetBytes(Localization.Translate("FileContent:" + text));
								}
								text = "";
								if (content != null)
								{
									string fileText = System.Text.Encoding.UTF8.GetString(content, 0, content.Length);
									for (int c = 0; c < fileText.Length; c++)
									{
										char letter = fileText[c];
										try
										{
											// A character the font cannot measure throws and is
											// dropped, except that a tab becomes four spaces.
											// Non-breaking spaces are stored as the marker
											// character, which becomes a space again once words
											// are split.
											char measured = (letter == '\u00A0' || letter == '�') ? ' ' : letter;
											(font == null ? Sprite.DefaultFont : font).MeasureString(measured.ToString());
											text += (letter == '\u00A0' ? '�' : letter);
										}
										catch (Exception)
										{
											if (letter == '\t')
											{
												text += "    ";
											}
										}
									}
								}
							}
							// Turns "\r\n" and a lone "\r" into "\n", so later steps see only one
							// kind of line break.
							text = text.Replace("\r\n", "\r");
							text = text.Replace("\r", "\n");

							var pages = new List<List<string>>();

							if (!string.IsNullOrEmpty(text))
							{
								var lines = new List<string>();
								// Builds pairs of entries: the whitespace before each word, then
								// the word. For "a  b\nc" the pairs are ("", "a"), ("  ", "b"),
								// ("\n", "c"); whitespace after the last word is dropped.
								foreach (string str in text.Split())
								{
									if (!string.IsNullOrEmpty(str))
									{
										var index = text.IndexOf(str);
										lines.Add(text.Substring(0, index));
										lines.Add(str.Replace('�', ' '));
										text = text.Substring(index + str.Length, text.Length - index - str.Length);
									}
								}
								text = "";
								var words = new List<string>();

								// Each border is scaled by the smaller of the
								// viewport-to-base-size ratios. It is then mapped through the
								// layer's FromViewport with the mapped origin subtracted, so that
								// only the linear part counts, and multiplied by the layer's
								// isometric X-to-Y ratio.
								var leftTopInset = (Vector2.Transform(leftTopBorder * Math.Min(Game.Instance.GraphicsDevice.Viewport.Width / ((GameApp)Game.Instance).Settings.BaseSize.X, Game.Instance.GraphicsDevice.Viewport.Height / ((GameApp)Game.Instance).Settings.BaseSize.Y), Sprite.Layers[decorativeTile.Layer].FromViewport) - Vector2.Transform(Vector2.Zero, Sprite.Layers[decorativeTile.Layer].FromViewport)) * (Sprite.Layers[decorativeTile.Layer].Viewport.IsometricTranslation.X.X / Sprite.Layers[decorativeTile.Layer].Viewport.IsometricTranslation.Y.Y);
								var rightBottomInset = (Vector2.Transform(rightBottomBorder * Math.Min(Game.Instance.GraphicsDevice.Viewport.Width / ((GameApp)Game.Instance).Settings.BaseSize.X, Game.Instance.GraphicsDevice.Viewport.Height / ((GameApp)Game.Instance).Settings.BaseSize.Y), Sprite.Layers[decorativeTile.Layer].FromViewport) - Vector2.Transform(Vector2.Zero, Sprite.Layers[decorativeTile.Layer].FromViewport)) * (Sprite.Layers[decorativeTile.Layer].Viewport.IsometricTranslation.X.X / Sprite.Layers[decorativeTile.Layer].Viewport.IsometricTranslation.Y.Y);

								var offset = GetLineOffset(font, scale, decorativeTile);

								for (var i = 0; i < lines.Count; i += 2)
								{
									var lastNewLineIndex = lines[i].LastIndexOf('\n');

									// if the current word has a new line we populate the list accordingly
									if (lastNewLineIndex != -1)
									{
										// The separator's newlines become a single entry. Spaces
										// after the last newline stay in front of the word as
										// indentation, and other whitespace before that newline is
										// lost.
										var newLines = "";
										foreach (var ch in lines[i])
										{
											if (ch == '\n')
											{
												newLines += ch;
											}
										}
										words.Add(newLines);

										words.Add(lines[i].Substring(lastNewLineIndex + 1, lines[i].Length - (lastNewLineIndex + 1)) + lines[i + 1]);
										
										text = (lines[i].Substring(lastNewLineIndex + 1, lines[i].Length - (lastNewLineIndex + 1)) + lines[i + 1]);
									}
									else
									{
										// text holds the current line so far, and the pair joins
										// it only while the measured width stays within the tile
										// width minus both side insets. A word that does not fit
										// starts a new line without its separator, and it is
										// placed even if it alone is too wide.
										var tempText = text + lines[i] + lines[i + 1];
										if ((Vector2.Transform((font == null ? Sprite.DefaultFont : font).MeasureString(tempText) * scale * Math.Min(Game.Instance.GraphicsDevice.Viewport.Width / ((GameApp)Game.Instance).Settings.BaseSize.X, Game.Instance.GraphicsDevice.Viewport.Height / ((GameApp)Game.Instance).Settings.BaseSize.Y), Sprite.Layers[decorativeTile.Layer].FromViewport) - Vector2.Transform(Vector2.Zero, Sprite.Layers[decorativeTile.Layer].FromViewport)).X <= decorativeTile.Width - (leftTopInset.X + rightBottomInset.X))
										{
											words.Add(lines[i]);
											words.Add(lines[i + 1]);
											text = tempText;
										}
										else
										{
											// add our last word and the current to the new line
											words.Add("\n");
											words.Add(lines[i + 1]);
											text = lines[i + 1];
										}
									}
								}

								// The list is reused as the current page, starting with one empty
								// line that words are appended to.
								lines.Clear();
								lines.Add("");

								foreach (var word in words)
								{
									// if we are at a new line we add it to the list
									if (word.StartsWith("\n"))
									{
										// add the page to our list if it would exceed height
										if ((0.5f * offset * lines.Count) > (decorativeTile.Height - (leftTopInset.Y + rightBottomInset.Y)))
										{
											// With an offset of 40 and 100 units of free height,
											// the page closes once it holds six lines, since 0.5 ×
											// 40 × 6 = 120 exceeds 100. The check runs before this
											// break's new lines are added.
											pages.Add(lines);
											lines = new List<string>();
										}
										// One empty line is added for each newline in the entry,
										// so blank lines in the source survive.
										for (var n = 0; n < word.Length; n++)
										{
											lines.Add("");
										}
									}
									else
									{
										lines[lines.Count - 1] = lines[lines.Count - 1] + word;
									}
								}

								if (lines.Count > 0)
								{
									// add the last page
									pages.Add(lines);
								}
							}
							
							return pages;
						}
						catch (Exception)
						{
						}
						finally
						{
							Game.Instance.Preloading = preloading;
						}
					}
				}
				catch (Exception)
				{
				}
				// Reached when the tile is null, the text is null or empty, or any step threw.
				return null;
			}

			public bool Visible {
				get 
				{
					// Reports false when no tile is attached.
					return decorativeTile != null && decorativeTile.Visible;
				}
				set
				{
					// Without a tile the setter does nothing, and the tile is written only when
					// the value changes.
					if (decorativeTile != null && decorativeTile.Visible != value)
					{
						decorativeTile.Visible = value;
					}
				}
			}
		}
		#endregion
	}
}
#pragma warning restore CS0169
#pragma warning restore CS1591 // Missing XML comment for publicly visible type or member
