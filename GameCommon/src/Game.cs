/*
 * Serves as the base of an XNA-framework game: it sizes the back buffer, clears each frame, runs a
 * fixed-rate simulation step, and loads content by name from a tree of file descriptors indexed by
 * character. The tree is built once, on the first lookup. It comes from a binary manifest if one
 * opens; otherwise it is built from a compiled file list, a text manifest and a scan of the
 * Content folder. ContentLoad walks the tree, loads through the content pipeline or from raw
 * streams, and caches each result on its descriptor. PreContentLoad loads every listed file under
 * a prefix once, working with ContentLoad through the notPreloaded map and the
 * removeFromNotPreloaded flag. LoadSettings fills public fields of any object from bracket-headed
 * text, and OpenStorageStream opens files in a per-user folder.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;

namespace Game
{
	public abstract class Game : Microsoft.Xna.Framework.Game
	{
		/// <summary>
		/// Used both as the content manager's root and as the folder part of the second
		/// VersionSettings.ini path; the manifest names are also built from it, as
		/// Content/Content.manifest and Content/Content.manifest.acs.
		/// </summary>
		private const string ContentRootDirectory = "Content";

		public enum BreakReason
		{
			CombinedFrameImage,
			Preloading,
			SortedSpriteBatchAnimationSliceCount,
			SortedSpriteBatchDrawOrderMismatch0,
			SortedSpriteBatchDrawOrderMismatch1,
			SortedSpriteBatchEmptyAnimation,
			SortedSpriteBatchImageNotFound
		}

		// BreakHere makes it easier to place a breakpoint
		public void BreakHere( BreakReason reason )
		{
			// Each reason has its own case line, so a breakpoint can stop on one reason alone;
			// calls made elsewhere with (BreakReason)(-1) match no case and do nothing.
			switch( reason )
			{
			case BreakReason.CombinedFrameImage: break;
			case BreakReason.Preloading: break;
			case BreakReason.SortedSpriteBatchAnimationSliceCount: break;
			case BreakReason.SortedSpriteBatchDrawOrderMismatch0: break;
			case BreakReason.SortedSpriteBatchDrawOrderMismatch1: break;
			case BreakReason.SortedSpriteBatchEmptyAnimation: break;
			case BreakReason.SortedSpriteBatchImageNotFound: break;
			}
		}

		public string Preloading;

		/// <summary>
		/// ContentLoad calls this before loading anything that is not yet cached, so while
		/// Preloading is null a breakpoint on the Preloading case stops on each such load.
		/// </summary>
		public void CheckPreloading()
		{
			if( Preloading == null )
				BreakHere( BreakReason.Preloading );
		}

		/// <summary>
		/// Set by every constructor, so Instance returns the last Game constructed; Sample and
		/// LoadSettings(string) reach the game through it.
		/// </summary>
		private static Game _instance;
		public static Game Instance
		{
			get { return _instance; }
			private set { _instance = value; }
		}

		public readonly GraphicsDeviceManager GraphicsDeviceManager;
		public Color BackgroundColor = Color.Black;

		/// <summary>
		/// Raised after base.Draw, so handlers run once every drawable component has drawn for the
		/// frame.
		/// </summary>
		public event Action<GameTime> DrawEnds;

		/// <summary>
		/// Assigned by Sample's static constructor only when Frequency is not -1; otherwise it
		/// stays null.
		/// </summary>
		private static Action SampleFrame;

		public Game( bool fullScreen, Vector2 windowedSize ) : this( fullScreen, windowedSize, new string[ 0 ] ) { }
		public Game( bool fullScreen, Vector2 windowedSize, string[] args )
			: base()
		{
			Instance = this;

			GraphicsDeviceManager = new GraphicsDeviceManager( this );
			// Makes the executable's folder the current directory, so the relative Content root,
			// the Content folder scan and GetFiles' '..' searches all resolve from there wherever
			// the process was started.
			Directory.SetCurrentDirectory( Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location ) );
			base.Content.RootDirectory = ContentRootDirectory;

			GraphicsDeviceManager.PreparingDeviceSettings += ( graphicsDeviceManager, preparingDeviceSettingsEventArgs ) =>
			{
				// Without any rotation all is fine.
				preparingDeviceSettingsEventArgs.GraphicsDeviceInformation.PresentationParameters.DisplayOrientation = DisplayOrientation.Default;
			};

			GraphicsDeviceManager.IsFullScreen = fullScreen;

			// A zero size or full screen turns the request into infinity, so the Math.Min below
			// always picks the display size.
			if( GraphicsDeviceManager.IsFullScreen || windowedSize == Vector2.Zero )
				windowedSize = new Vector2( float.PositiveInfinity, float.PositiveInfinity );

			// The width is the smaller of the display width (less 4 when windowed) and the
			// request. Example: on a 1920-wide display a windowed request of 1280 gives 1280, and
			// a request of 2560 gives 1916. The height works the same way, with 23.
			GraphicsDeviceManager.PreferredBackBufferWidth = (int)Math.Min( (float)GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Width - ( GraphicsDeviceManager.IsFullScreen ? 0 : 4 ), windowedSize.X );
			GraphicsDeviceManager.PreferredBackBufferHeight = (int)Math.Min( (float)GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Height - ( GraphicsDeviceManager.IsFullScreen ? 0 : 23 ), windowedSize.Y );

			IsMouseVisible = true;
			Window.AllowUserResizing = !GraphicsDeviceManager.IsFullScreen;

			// Derived from the update interval: a TargetElapsedTime of 1/60 s gives 60 steps per
			// second, which Update uses to grow simulationStep.
			SimulationStepsPerSecond = 1.0f / (float)base.TargetElapsedTime.TotalSeconds;
		}

		/// <summary>
		/// Holds settings read from VersionSettings.ini; ProductNameAddition is appended to the
		/// product name to form the per-user folder in OpenStorageStream.
		/// </summary>
		public class VersionSettingsValue
		{
			public string ProductNameAddition = "";
		}
		/// <summary>
		/// Reads VersionSettings.ini from the title root, then from the Content folder. Both files
		/// are optional and their errors are swallowed. Both fill the same object, so a field set
		/// in both ends with the Content folder's value.
		/// </summary>
		static Game()
		{
			VersionSettings = new VersionSettingsValue();

			try
			{
				LoadSettings( TitleContainer.OpenStream( "VersionSettings.ini" ), VersionSettings );
			}
			catch( Exception ) { }

			try
			{
				LoadSettings( TitleContainer.OpenStream( ContentRootDirectory + Path.DirectorySeparatorChar + "VersionSettings.ini" ), VersionSettings );
			}
			catch( Exception ) { }
		}

		protected override void Draw( GameTime gameTime )
		{
			// Clearing before base.Draw lets game components draw over BackgroundColor.
			GraphicsDevice.Clear( BackgroundColor );

			base.Draw( gameTime );

			if( DrawEnds != null )
				DrawEnds( gameTime );
		}

		/// <summary>
		/// A single-level profiler: Start and End bracket a named section and add its ticks to that
		/// name, and SampleFrame turns each name's ticks into a fraction of the time since the
		/// previous frame call. Every member does its work only when Frequency is not -1, and the
		/// items dictionary exists only in that case.
		/// </summary>
		public static class Sample
		{
			public class SamplingDuringFrameEvaluationException : Exception { }
			public class AlreadySamplingException : Exception { }
			public class SampleEndWithoutStartException : Exception { }

			private class Item
			{
				public long Start = -1;
				public long Ticks = 0;
				public float Percent = 0;
			}
			private static readonly Dictionary<string, Item> items;

			/// <summary>
			/// Id of the section currently open, or null; only one section may be open at a time,
			/// so sections cannot nest.
			/// </summary>
			private static string sampling = null;

			static Sample()
			{
				if( Frequency != -1 )
				{
					items = new Dictionary<string, Item>();

					System.Action SampleFrame = default( System.Action );

					// Tick of the previous SampleFrame call, captured by the closure; it is -1
					// until the first call, so that call only records the start.
					var frameStart = (long)-1;

					SampleFrame = () =>
						{
							var tick = Instance.ElapsedTicks;

							if( frameStart != -1 )
							{
								// Evaluating a frame while a section is still open throws, because
								// that section's ticks would not yet be added.
								if( sampling != null )
									throw new SamplingDuringFrameEvaluationException();

								foreach( var item in items )
								{
									// Example: a section with 250 ticks in a 1000-tick frame gets
									// Percent 0.25; its ticks then reset, so the next frame starts
									// from zero.
									item.Value.Percent = (float)( item.Value.Ticks / (double)( tick - frameStart ) );
									item.Value.Ticks = 0;
								}
							}

							frameStart = tick;
						};
					Game.SampleFrame = SampleFrame;
				}
			}
			public static void Start( string id )
			{
				if( Frequency != -1 )
				{
					// Opening a second section before End throws AlreadySamplingException; the
					// first Start of an id creates its Item.
					if( sampling != null ) throw new AlreadySamplingException();

					Item item = null;
					if( !items.TryGetValue( id, out item ) )
						items[ id ] = item = new Item();
					item.Start = Instance.ElapsedTicks;
					sampling = id;
				}
			}
			public static void End( string id )
			{
				if( Frequency != -1 )
				{
					Item item = null;
					if( items.TryGetValue( id, out item ) )
					{
						// Ending an id that was never started, or ending it twice, throws
						// SampleEndWithoutStartException; setting Start back to -1 is what makes a
						// second End throw.
						if( item.Start != -1 )
							item.Ticks += Instance.ElapsedTicks - item.Start;
						else
							throw new SampleEndWithoutStartException();
						item.Start = -1;
					}
					else
						throw new SampleEndWithoutStartException();
					sampling = null;
				}
			}
			public static string GetAll()
			{
				if( Frequency != -1 )
				{
					var itemInfos = "";

					// Only sections that took time in the last frame are listed; G1 keeps one
					// significant digit, so 0.34 prints as 0.3.
					foreach( var item in items )
						if( item.Value.Percent > 0 )
							itemInfos += " " + item.Key + ": " + item.Value.Percent.ToString( "G1" );

					return itemInfos;
				}
				else
					return "";
			}
		}

		// Preload

		public bool PreloadContent = true;

		private enum Store
		{
			Embedded,
			Plain,
			Zip
		}
		/// <summary>
		/// One variant of a base name: FileName is the base without extension, Extension is
		/// lower-case without the dot, and Object caches the loaded asset, so each later
		/// ContentLoad of that variant returns the same instance.
		/// </summary>
		private class ContentDescriptor
		{
			public readonly string FileName;
			public readonly string Extension;
			public readonly Store Store;
			public object Object;
			public ContentDescriptor( string fileName, string extension, Store store )
			{
				this.FileName = fileName;
				this.Extension = extension.ToLower();
				this.Store = store;
			}
			public override string ToString()
			{
				return "<" + this.Extension + "> " + this.Store + ( this.Object != null ? " " + this.Object.GetType().Name : "" );
			}
		}
		/// <summary>
		/// Root node of the name tree. In each node, slot 0 holds the ReadOnlyCollection of
		/// descriptors for the name that ends there, or null. Slot c, for a lower-case character
		/// code c, holds the child List&lt;object&gt;, or an int[] whose single value is the index
		/// of the next child, so scans can jump over gaps.
		/// </summary>
		private List<object> content = new List<object>();

		/// <summary>
		/// Lower-case prefixes that PreContentLoad has already handled; each prefix is preloaded at
		/// most once.
		/// </summary>
		private readonly List<string> preloaded = new List<string>();
		/// <summary>
		/// Maps a lower-cased name with extension to its original spelling, for files not yet
		/// loaded. It is filled when the tree is built or on the first PreContentLoad, and it
		/// shrinks as files load.
		/// </summary>
		private readonly Dictionary<string, string> notPreloaded = new Dictionary<string, string>();

		/// <summary>
		/// PreContentLoad clears this during its ContentLoad calls, so ContentLoad does not remove
		/// entries from notPreloaded while PreContentLoad is enumerating it.
		/// </summary>
		private bool removeFromNotPreloaded = true;

		/// <summary>
		/// Extensions, without the dot and compared after lower-casing, whose bytes
		/// ContentLoad&lt;byte[]&gt; XORs with EncryptedKey.
		/// </summary>
		public readonly List<string> EncryptedExtensions = new List<string>();

		/// <summary>
		/// Extensions, without the dot, that preloading skips, and that ContentLoad skips when the
		/// requested name has no extension.
		/// </summary>
		public readonly List<string> ContentLoadExcludeExtensions = new List<string>();

		private bool preloadContentInitialized;

		public bool PreContentLoad<T>( string namePrefix ) where T : class
		{
			// Runs on the first call only: GetFiles with an empty prefix and '*' returns every
			// indexed name as base plus '.' plus extension, and builds the tree if needed.
			if( PreloadContent && !preloadContentInitialized )
			{
				preloadContentInitialized = true;

				var excludeExtensions = new List<string>();
				foreach( var item in ContentLoadExcludeExtensions )
					excludeExtensions.Add( item.ToLower() );

				foreach( var file in GetFiles( "", "*" ) )
				{
					var fileName = file;

					if( Path.GetExtension( fileName ) != ".xnb" )
					{
						if( Path.GetExtension( fileName ) == "" || !excludeExtensions.Contains( Path.GetExtension( fileName ).Substring( 1 ) ) )
						{
							// A file with no extension comes back from that query as 'name.', so
							// the trailing dot is dropped: 'readme.' becomes 'readme'.
							if( fileName.EndsWith( "." ) )
								fileName = fileName.Substring( 0, fileName.Length - 1 );
							// Rewrites 'spritefont' as 'spriteFont' in the name that ContentLoad
							// will receive; the key stays lower-case.
							if( fileName.EndsWith( "spritefont" ) )
								fileName = fileName.Replace( "spritefont", "spriteFont" );

							notPreloaded[ fileName.ToLower() ] = fileName;
						}
					}
				}
			}

			var preloadedContent = false;

			namePrefix = namePrefix.ToLower();

			// Matching uses the lower-cased keys, so a prefix 'sprites\' loads every remaining
			// file whose name starts with it.
			if( ( notPreloaded.Count > 0 ) && !preloaded.Contains( namePrefix ) )
			{
				preloaded.Add( namePrefix );

				var removeFromNotPreloadedTemp = new List<string>();

				foreach( var file in notPreloaded )
				{
					if( file.Key.StartsWith( namePrefix ) )
					{
						removeFromNotPreloaded = false;
						if( ContentLoad<T>( file.Value ) != null )
							preloadedContent = true;
						removeFromNotPreloaded = true;

						// Keys are collected and removed after the loop because the dictionary
						// cannot change while it is being enumerated. A file that fails to load is
						// removed too, so later prefixes do not retry it.
						removeFromNotPreloadedTemp.Add( file.Key );
					}
				}

				foreach( var item in removeFromNotPreloadedTemp )
					notPreloaded.Remove( item );
			}

			// True when at least one file under the prefix loaded.
			return preloadedContent;
		}

		/// <summary>
		/// Inserts or replaces the descriptor collection for a name. It walks the tree one
		/// lower-case character per level, creating child lists and int[] jump markers as needed,
		/// and puts the collection in slot 0 of the final node, replacing any earlier one.
		/// </summary>
		private void StoreContent( string file, ReadOnlyCollection<ContentDescriptor> contentDescriptor )
		{
			var content = this.content;

			var fileLower = file.ToLower();
			for( var k = 0; k < fileLower.Length; k++ )
			{
				var c = fileLower[ k ];
				var i = (int)c;

				var stuffInserted = new int[] { i };
				// Character codes above 255 reach the breakpoint helper with a value outside
				// BreakReason; insertion still goes on.
				if( i > byte.MaxValue ) BreakHere( (BreakReason)( -1 ) );

				// When the list grows, slot 0 and slot i start as null and every new slot in
				// between gets the marker pointing to i. Example: inserting 'a' (97) into an empty
				// node fills slots 1..96 with {97}.
				while( content.Count <= i )
					content.Add( content.Count == 0 || content.Count == i ? null : stuffInserted );

				content.TrimExcess();
				if( !( content[ i ] is List<object> ) )
					content[ i ] = new List<object>();

				// Walking back, gap slots are pointed at i until the previous child, or a marker
				// that already points to i. Example: with only 'a' present, inserting '0' (48)
				// turns slots 1..47 from {97} into {48}, while 49..96 keep {97}.
				for( var z = i - 1; z > 0; z-- )
				{
					if( content[ z ] is int[] && i == ( (int[])content[ z ] )[ 0 ] ) break;
					if( content[ z ] is List<object> ) break;
					content[ z ] = stuffInserted;
				}

				content = (List<object>)content[ i ];
			}
			// A node reached only as a leaf has no slots yet, and slot 0 must exist to hold the
			// descriptors.
			if( content.Count == 0 )
				content.Add( null );

			content[ 0 ] = contentDescriptor;
		}
		/// <summary>
		/// Builds the tree on first use, then answers two kinds of query. With T =
		/// ContentDescriptor it returns the descriptor collection for exactly the given name, or
		/// null when no node exists. With T = string it lists the names under the prefix.
		/// </summary>
		private ReadOnlyCollection<T> GetFilesOrContentDescriptors<T>( string prefix, string extension ) where T : class
		{
			if( this.content.Count == 0 )
			{
				Func<object, System.IO.Stream, object> LoadSaveContentItem = default( Func<object, System.IO.Stream, object> );

				Stream manifestAcs = null;
				try
				{
					// If the binary manifest Content/Content.manifest.acs opens, it replaces the
					// whole file discovery below; a missing file leaves manifestAcs null.
					manifestAcs = TitleContainer.OpenStream( Content.RootDirectory + Path.DirectorySeparatorChar + Content.RootDirectory + ".manifest.acs" );
				}
				catch( Exception ) { }

				var shouldWriteContentBinary = false;

				if( manifestAcs != null || shouldWriteContentBinary )
				{
					// Reads the tree when item is null and writes item otherwise. Each value
					// starts with a tag byte: 0 for null; 1 for a list, then a count byte; 2 for a
					// run of jump markers, as value and last index; 3 for a descriptor collection,
					// as count, then name, extension and store byte per descriptor; 4 for a
					// string, as length and then one byte per character. All counts and characters
					// must fit in a byte.
					LoadSaveContentItem = ( item, stream ) =>
					{
						if( item == null )
						{
							int typeId;
							// Unknown tags and the end of the stream reach the breakpoint helper.
							// An unknown tag is skipped and reading goes on with the next byte,
							// while the end of the stream returns null.
							while( ( typeId = stream.ReadByte() ) != -1 )
							{
								var type = (byte)typeId;
								switch( type )
								{
								case 0:
									{
										return null;
									}
								case 1:
									{
										var count = stream.ReadByte();
										var list = new List<object>( count );
										for( var i = 0; i < count; i++ )
										{
											var listItem = LoadSaveContentItem( null, stream );
											if( listItem is KeyValuePair<int, int> )
											{
												var value = new[] { ( (KeyValuePair<int, int>)listItem ).Key };
												for( ; i <= ( (KeyValuePair<int, int>)listItem ).Value; i++ ) list.Add( value );
												i--;
											}
											else
												list.Add( listItem );
										}
										return list;
									}
								case 2:
									{
										return new KeyValuePair<int, int>( stream.ReadByte(), stream.ReadByte() );
									}
								case 3:
									{
										var list = new List<ContentDescriptor>( stream.ReadByte() );
										for( var i = 0; i < list.Capacity; i++ )
										{
											list.Add( new ContentDescriptor( (string)LoadSaveContentItem( null, stream ), (string)LoadSaveContentItem( null, stream ), (Store)stream.ReadByte() ) );
										}
										return list.AsReadOnly();
									}
								case 4:
									{
										var chars = new char[ stream.ReadByte() ];
										for( var i = 0; i < chars.Length; i++ ) chars[ i ] = (char)stream.ReadByte();
										return new string( chars );
									}
								}
								BreakHere( (BreakReason)( -1 ) );
							}
							BreakHere( (BreakReason)( -1 ) );
						}
						else if( item is List<object> )
						{
							if( ( (List<object>)item ).Count > byte.MaxValue ) BreakHere( (BreakReason)( -1 ) );
							stream.WriteByte( 1 );
							stream.WriteByte( (byte)( (List<object>)item ).Count );

							for( var i = 0; i < ( (List<object>)item ).Count; i++ )
							{
								if( ( (List<object>)item )[ i ] == null )
								{
									stream.WriteByte( 0 );
								}
								else if( ( (List<object>)item )[ i ] is int[] )
								{
									// Consecutive markers with the same value are written as one
									// run ending at its last index. The last slot of a node is
									// always a child list, so the scan never runs past the end of
									// the list.
									var value = ( (int[])( (List<object>)item )[ i ] )[ 0 ];
									for( ; ( ( (List<object>)item )[ i ] is int[] ) && ( i < ( (List<object>)item ).Count ) && ( ( (int[])( (List<object>)item )[ i ] )[ 0 ] == value ); i++ ) ;
									i--;

									stream.WriteByte( 2 );
									stream.WriteByte( (byte)value );
									stream.WriteByte( (byte)i );
								}
								else if( ( (List<object>)item )[ i ] is ReadOnlyCollection<ContentDescriptor> )
								{
									stream.WriteByte( 3 );

									stream.WriteByte( (byte)( (ReadOnlyCollection<ContentDescriptor>)( (List<object>)item )[ i ] ).Count );
									foreach( var contentDescriptor in (ReadOnlyCollection<ContentDescriptor>)( (List<object>)item )[ i ] )
									{
										LoadSaveContentItem( contentDescriptor.FileName, stream );
										LoadSaveContentItem( contentDescriptor.Extension, stream );
										stream.WriteByte( (byte)0 );
									}
								}
								else
								{
									if( !( ( (List<object>)item )[ i ] is List<object> ) )
										BreakHere( (BreakReason)( -1 ) );
									LoadSaveContentItem( ( (List<object>)item )[ i ], stream );
								}
							}
						}
						else if( item is string )
						{
							stream.WriteByte( 4 );
							if( ( (string)item ).Length > byte.MaxValue ) BreakHere( (BreakReason)( -1 ) );
							stream.WriteByte( (byte)( (string)item ).Length );
							foreach( var c in (string)item )
							{
								if( c > byte.MaxValue ) BreakHere( (BreakReason)( -1 ) );
								stream.WriteByte( (byte)c );
							}
						}
						else
							BreakHere( (BreakReason)( -1 ) );
						return null;
					};

					if( manifestAcs != null )
					{
						// The root node read from the manifest becomes the tree; nothing else is
						// scanned, and notPreloaded keeps its contents.
						content = (List<object>)LoadSaveContentItem( null, manifestAcs );

						manifestAcs.Close();
					}
				}

				// Without a binary manifest, the tree is built from up to three sources; a later
				// source replaces an earlier descriptor with the same base name and extension.
				if( manifestAcs == null || shouldWriteContentBinary )
				{
					var contentUnsorted = new Dictionary<string, List<ContentDescriptor>>();

					// Splits a name into base and extension and records it under the base. A
					// repeated extension replaces the earlier descriptor. 'txs' is put first, so
					// ContentLoad tries it before other variants, and 'xnb' is always Embedded.
					Action<string, Store> AddContentFile = ( fileName, store ) =>
					{
						var extension = Path.GetExtension( fileName );
						var baseName = fileName.Substring( 0, fileName.Length - Path.GetExtension( fileName ).Length );
						if( extension.StartsWith( "." ) ) extension = extension.Substring( 1 );

						var descriptors = (List<ContentDescriptor>)null;

						if( !contentUnsorted.TryGetValue( baseName, out descriptors ) )
						{
							descriptors = new List<ContentDescriptor>();
							contentUnsorted[ baseName ] = descriptors;
						}

						for( var i = 0; i < descriptors.Count; i++ )
							if( descriptors[ i ].Extension == extension )
							{
								descriptors.RemoveAt( i );
								break;
							}

						if( extension == "txs" )
							descriptors.Insert( 0, new ContentDescriptor( baseName, extension, extension != "xnb" ? store : Store.Embedded ) );
						else
							descriptors.Add( new ContentDescriptor( baseName, extension, extension != "xnb" ? store : Store.Embedded ) );
					};

					var files = new Dictionary<string, object>();

					// Pass 0 asks the content pipeline for a compiled List<string> named after the
					// root, and pass 1 reads the text manifest, one name per non-empty line.
					// Either may be missing.
					for( var i = 0; i < 2; i++ )
					{
						List<string> files_ = null;
						if( i == 0 )
						{
							try
							{
								files_ = Content.Load<List<string>>( Content.RootDirectory );
							}
							catch( Exception ) { }
						}
						else
						{
							try
							{
								using( var reader = new StreamReader( TitleContainer.OpenStream( Content.RootDirectory + Path.DirectorySeparatorChar + Content.RootDirectory + ".manifest" ) ) )
								{
									string file = null;
									while( ( file = reader.ReadLine() ) != null )
									{
										if( !string.IsNullOrEmpty( file ) )
										{
											if( files_ == null ) files_ = new List<string>();
											files_.Add( file );
										}
									}
								}
							}
							catch( Exception ) { }
						}

						if( files_ != null )
						{
							foreach( var file in files_ )
							{
								var fileName = (string)null;

								// Names under the content root lose the 'Content\' prefix, and
								// names outside it that start with '.' get a second dot. Example:
								// '.\Content\a.png' becomes 'a.png', and '.\data\b.txt' becomes
								// '..\data\b.txt', which ContentLoad later opens through
								// TitleContainer.
								if( file.StartsWith( Content.RootDirectory + '\\' ) )
									fileName = file.Substring( Content.RootDirectory.Length + 1 );
								if( file.StartsWith( "." ) )
								{
									if( file.StartsWith( ".\\" + Content.RootDirectory + '\\' ) )
										fileName = file.Substring( Content.RootDirectory.Length + 3 );
									else
										fileName = "." + file;
								}

								if( !string.IsNullOrEmpty( fileName ) )
								{
									files[ fileName ] = null;
									AddContentFile( fileName, Store.Embedded );
								}
							}
						}
					}

					try
					{
						foreach( var file in Directory.GetFiles( Content.RootDirectory + Path.DirectorySeparatorChar, "*", SearchOption.AllDirectories ) )
						{
							// Scanned files get backslash separators like the manifest names. A
							// compiled '.xnb' file is listed without '.xnb' and marked Embedded,
							// so 'hero.xnb' becomes 'hero' with an empty extension.
							var fileName = file.Substring( Content.RootDirectory.Length + 1 ).Replace( Path.DirectorySeparatorChar, '\\' );
							var store = Store.Plain;
							if( EndsWith( fileName, ".xnb" ) )
							{
								fileName = fileName.Substring( 0, fileName.Length - 4 );
								store = Store.Embedded;
							}
							files[ fileName ] = null;
							AddContentFile( fileName, store );
						}
					}
					catch( Exception ) { }

					// Together these drop the binary manifest from the preload list and from the
					// tree, where its base name is 'Content.manifest'.
					files.Remove( Content.RootDirectory + ".manifest.acs" );
					contentUnsorted.Remove( Content.RootDirectory + ".manifest" );

					var keys = new List<string>();
					foreach( var item in contentUnsorted.Keys ) keys.Add( item );
					keys.Sort( string.CompareOrdinal );

					content.Clear();
					foreach( var fileName in keys )
						StoreContent( fileName, contentUnsorted[ fileName ].AsReadOnly() );

					var excludeExtensions = new List<string>();
					foreach( var item in ContentLoadExcludeExtensions )
						excludeExtensions.Add( item.ToLower() );

					// notPreloaded is rebuilt from every discovered name, leaving out names still
					// ending in .xnb and excluded extensions. preloadContentInitialized is set, so
					// the first PreContentLoad call skips its own scan.
					this.notPreloaded.Clear();
					preloadContentInitialized = true;
					foreach( var file in files.Keys )
					{
						var fileName = file;

						if( Path.GetExtension( fileName ) != ".xnb" && contentUnsorted != null )
						{
							if( Path.GetExtension( fileName ) == "" || !excludeExtensions.Contains( Path.GetExtension( fileName ).Substring( 1 ) ) )
							{
								this.notPreloaded[ fileName.ToLower() ] = fileName;
							}
						}
					}
				}

				if( shouldWriteContentBinary )
				{
					// Writes the tree in the same tagged format that the reader above expects.
					using( var stream = new FileStream( Content.RootDirectory + Path.DirectorySeparatorChar + Content.RootDirectory + ".manifest.acs", FileMode.Create ) )
					{
						LoadSaveContentItem( content, stream );
					}
				}
			}

			// Queries ignore case because the tree keys are lower-case; the stored FileName keeps
			// its original case.
			prefix = prefix.ToLower();

			if( typeof( T ) == typeof( ContentDescriptor ) ) extension = null;

			var result = new List<string>();

			var storage = content;
			foreach( var c in prefix )
			{
				// A character with no child means no name has this prefix: descriptor queries get
				// null and listing queries get an empty list.
				if( ( storage.Count > c ) && storage[ c ] is List<object> )
					storage = (List<object>)storage[ c ];
				else
					return ( typeof( T ) == typeof( ContentDescriptor ) ) ? null : result.AsReadOnly() as ReadOnlyCollection<T>;
			}

			if( typeof( T ) == typeof( ContentDescriptor ) )
				return storage[ 0 ] as ReadOnlyCollection<T>;

			var Recurse = default( Action<object[]> );

			// Visits the subtree depth-first, each node's own names before its children in
			// character-code order, so results come out in lower-case lexicographic order.
			// Children get ' ' as their path only so that it is non-empty; the starting node is
			// checked only when the prefix is non-empty.
			Recurse = ( data ) =>
			{
				var recurseStorage = (List<object>)data[ 0 ];
				var recursePath = (string)data[ 1 ];

				if( !string.IsNullOrEmpty( recursePath ) )
					if( recurseStorage[ 0 ] is ReadOnlyCollection<ContentDescriptor> )
						foreach( var contentDescriptor in (ReadOnlyCollection<ContentDescriptor>)recurseStorage[ 0 ] )
						{
							if( !string.IsNullOrEmpty( contentDescriptor.FileName ) )
							{
								// With a null extension each node gives its base name once. With
								// '*' it gives name.extension for every variant, which produces
								// 'name.' for files without an extension. Otherwise only the
								// matching variant is given.
								if( extension == null )
								{
									result.Add( contentDescriptor.FileName );
									break;
								}
								else if( extension == "*" || contentDescriptor.Extension == extension.ToLower() )
									result.Add( contentDescriptor.FileName + "." + contentDescriptor.Extension );
							}
						}

				for( var i = 1; i < recurseStorage.Count; i++ )
				{
					// A marker jumps i straight to the next child's index, skipping the gap in one
					// step.
					if( recurseStorage[ i ] is int[] ) i = ( (int[])recurseStorage[ i ] )[ 0 ];
					if( recurseStorage[ i ] is List<object> )
						Recurse( new object[] { recurseStorage[ i ], " " } );
				}
			};

			Recurse( new object[] { storage, prefix } );

			return result.AsReadOnly() as ReadOnlyCollection<T>;
		}
		/// <summary>
		/// Lists names that start with prefix. A prefix beginning with '..' searches the real file
		/// system under the current directory instead of the tree; any other prefix, or a search
		/// that throws, is answered by the tree.
		/// </summary>
		public ReadOnlyCollection<string> GetFiles( string prefix, string extension )
		{
			try
			{
				if( prefix.StartsWith( ".." ) )
				{
					prefix = prefix.Substring( 2 );
					if( prefix.StartsWith( "\\" ) ) prefix = prefix.Substring( 1 );

					// The extension may ride on the prefix: '..\levels\a.txt' with a null
					// extension becomes prefix 'levels\a' and extension 'txt', giving the pattern
					// 'levels\a*.txt'.
					if( extension == null && !string.IsNullOrEmpty( Path.GetExtension( prefix ) ) )
					{
						extension = Path.GetExtension( prefix );
						prefix = prefix.Substring( 0, prefix.Length - extension.Length );
					}
					if( extension != null && extension.StartsWith( "." ) ) extension = extension.Substring( 1 );

					var files = new Dictionary<string, object>();

					foreach( var file in Directory.GetFiles( ".", ( prefix + "*" + ( extension != null ? "." + extension : "" ) ).Replace( '\\', Path.DirectorySeparatorChar ), SearchOption.AllDirectories ).Select( path => path.Replace( Path.DirectorySeparatorChar, '\\' ) ) )
					{
						// Files inside the Content folder are left to the tree. The others come
						// back as '.' plus the found path, so '.\data\b.txt' becomes
						// '..\data\b.txt', without its extension when none was asked for. They are
						// de-duplicated and sorted ordinally.
						if( !file.StartsWith( ".\\" + Content.RootDirectory + '\\' ) )
						{
							var fileName = "." + file;
							if( extension == null )
								fileName = fileName.Substring( 0, fileName.Length - Path.GetExtension( fileName ).Length );

							files[ fileName ] = null;
						}
					}

					var keys = new List<string>();
					foreach( var key in files.Keys ) keys.Add( key );
					keys.Sort( string.CompareOrdinal );

					return keys.AsReadOnly();
				}
			}
			catch( Exception ) { }

			return GetFilesOrContentDescriptors<string>( prefix, extension );
		}

		/// <summary>
		/// Returns -1 here, which switches every Sample member off.
		/// </summary>
		public static float Frequency
		{
			get
			{
				return -1;
			}
		}
		public long ElapsedTicks
		{
			get
			{
				return -1;
			}
		}

		public int FPS
		{
			get { return -1; }
		}

		private int _worstFPS;
		public int WorstFPS
		{
			get { return _worstFPS; }
			private set { _worstFPS = value; }
		}

		/// <summary>
		/// XOR key applied cyclically by ContentLoad&lt;byte[]&gt; to files whose extension is in
		/// EncryptedExtensions; null turns this off.
		/// </summary>
		public byte[] EncryptedKey;

		/// <summary>
		/// Sum of ElapsedTicks differences around texture loads in ContentLoad.
		/// </summary>
		public long LoadingTicks;

		private static readonly VersionSettingsValue VersionSettings;

		/// <summary>
		/// Registers a file name in the tree as a Plain file under the Content folder. If the base
		/// already has that extension, only its cached Object is dropped, so the next ContentLoad
		/// reads the file again. Otherwise a new descriptor is appended to a copy of the existing
		/// list, and the copy is stored over it.
		/// </summary>
		public void AddToContent( string name )
		{
			var extension = Path.GetExtension( name );
			var baseName = name.Substring( 0, name.Length - Path.GetExtension( name ).Length );
			if( extension.StartsWith( "." ) ) extension = extension.Substring( 1 );

			var descriptors = GetFilesOrContentDescriptors<ContentDescriptor>( baseName, null ) ?? new ReadOnlyCollection<ContentDescriptor>( new ContentDescriptor[ 0 ] );

			var descriptors2 = new List<ContentDescriptor>();
			foreach( var descriptor in descriptors )
			{
				descriptors2.Add( descriptor );
				if( descriptor.Extension == extension )
				{
					descriptor.Object = null;
					return;
				}
			}
			descriptors2.Add( new ContentDescriptor( baseName, extension, Store.Plain ) );

			StoreContent( baseName, descriptors2.AsReadOnly() );
		}
		/// <summary>
		/// Loads the asset called name. An extension picks one variant; no extension tries every
		/// non-excluded variant in stored order and stops at the first that yields a T. The result
		/// is cached on its descriptor, so a second call for the same variant returns the same
		/// object without reading it again.
		/// </summary>
		public T ContentLoad<T>( string name ) where T : class
		{
			var content = (object)null;

			var extension = Path.GetExtension( name ).ToLower();
			var baseName = name.Substring( 0, name.Length - Path.GetExtension( name ).Length );
			if( extension.StartsWith( "." ) ) extension = extension.Substring( 1 );

			var contentDescriptors = GetFilesOrContentDescriptors<ContentDescriptor>( baseName, null );

			var encryptedExtensions = new List<string>();
			foreach( var item in EncryptedExtensions )
				encryptedExtensions.Add( item.ToLower() );

			var excludeExtensions = new List<string>();
			foreach( var item in ContentLoadExcludeExtensions )
				excludeExtensions.Add( item.ToLower() );

			{
				// A name not in the tree can still load when it starts with '..\', through a
				// single Plain descriptor; otherwise the loop has nothing to try and null is
				// returned.
				if( contentDescriptors == null )
					contentDescriptors = ( name.StartsWith( "..\\" ) ) ? new ReadOnlyCollection<ContentDescriptor>( new ContentDescriptor[] { new ContentDescriptor( baseName, extension, Store.Plain ) } ) : new ReadOnlyCollection<ContentDescriptor>( new ContentDescriptor[ 0 ] );

				foreach( var contentDescriptor in contentDescriptors )
				{
					if( string.IsNullOrEmpty( extension ) && !excludeExtensions.Contains( contentDescriptor.Extension ) || extension == contentDescriptor.Extension )
					{
						// A cached object is reused as it is; only an empty cache leads to a load.
						if( ( content = contentDescriptor.Object ) == null )
						{
							CheckPreloading();

							var loadFromStream = true;

							// Embedded variants, except raw bytes and '.txs' section lists, go
							// through the content manager. Textures load by base.extension and are
							// wrapped in TextureSections. Other types load by base.extension, and
							// by the base alone if that failed.
							if( contentDescriptor.Store == Store.Embedded && typeof( T ) != typeof( byte[] ) )
							{
								if( !( typeof( T ) == typeof( TextureSections ) && contentDescriptor.Extension == "txs" ) )
								{
									loadFromStream = false;

									try
									{
										if( typeof( T ) == typeof( Texture2D ) || typeof( T ) == typeof( TextureSections ) )
										{
											var start = ElapsedTicks;

											var texture2D = Content.Load<Texture2D>( baseName + "." + contentDescriptor.Extension );

											if( texture2D != null )
											{
												LoadingTicks += ElapsedTicks - start;

												contentDescriptor.Object = new TextureSections( texture2D );
											}
										}
										else
											contentDescriptor.Object = Content.Load<T>( baseName + "." + contentDescriptor.Extension );
									}
									catch( Exception ) { }

									if( contentDescriptor.Object == null )
									{
										try
										{
											contentDescriptor.Object = Content.Load<T>( baseName );
										}
										catch( Exception ) { }
									}
								}
							}

							// Raw bytes, sounds, textures and section lists can also come from a
							// stream: Plain variants from the file under the Content folder, and
							// Embedded '..\' names through TitleContainer with the '..\' removed.
							if( loadFromStream && (
								typeof( T ) == typeof( byte[] ) ||
								typeof( T ) == typeof( SoundEffect ) ||
								typeof( T ) == typeof( Texture2D ) ||
								typeof( T ) == typeof( TextureSections ) ) )
							{
								System.IO.Stream stream = null;

								if( contentDescriptor.Store == Store.Plain )
								{
									if( System.IO.File.Exists( Content.RootDirectory + Path.DirectorySeparatorChar + baseName.Replace( '\\', Path.DirectorySeparatorChar ) + ( string.IsNullOrEmpty( contentDescriptor.Extension ) ? "" : "." + contentDescriptor.Extension ) ) )
										stream = new System.IO.FileStream( Content.RootDirectory + Path.DirectorySeparatorChar + baseName.Replace( '\\', Path.DirectorySeparatorChar ) + ( string.IsNullOrEmpty( contentDescriptor.Extension ) ? "" : "." + contentDescriptor.Extension ), FileMode.Open, FileAccess.Read );
								}

								if( contentDescriptor.Store == Store.Embedded && baseName.StartsWith( "..\\" ) )
									stream = TitleContainer.OpenStream( baseName.Substring( "..\\".Length ) + ( string.IsNullOrEmpty( contentDescriptor.Extension ) ? "" : "." + contentDescriptor.Extension ) );

								if( stream != null )
								{
									if( typeof( T ) == typeof( byte[] ) )
									{
										{
											var buffer = new byte[ stream.Length ];

											stream.Read( buffer, 0, (int)stream.Length );

											// Example with a 3-byte key: buffer bytes 0, 1 and 2
											// use key bytes 0, 1 and 2, and byte 3 starts over at
											// key byte 0.
											if( EncryptedKey != null ) if( encryptedExtensions.Contains( contentDescriptor.Extension.ToLower() ) )
												{
													var j = 0;
													for( var i = 0; i < buffer.Length; i++ )
													{
														buffer[ i ] ^= EncryptedKey[ j++ ];
														if( j == EncryptedKey.Length ) j = 0;
													}
												}

											contentDescriptor.Object = buffer;
										}
									}

									if( typeof( T ) == typeof( SoundEffect ) )
									{
										{
											try
											{
												contentDescriptor.Object = SoundEffect.FromStream( stream );
											}
											catch( Exception ) { }
										}
									}

									if( typeof( T ) == typeof( Texture2D ) || typeof( T ) == typeof( TextureSections ) )
									{
										{
											try
											{
												// A '.txs' file is text. Each line is either
												// '<Empty> width height' or 'textureName x y width
												// height' followed by two floats. Each named texture
												// loads through ContentLoad<Texture2D>, and a line
												// whose texture fails to load is dropped. The result
												// is kept only if a section remains, and any parse
												// error drops the whole file.
												if( typeof( T ) == typeof( TextureSections ) && contentDescriptor.Extension == "txs" )
												{
													using( var reader = new StreamReader( stream ) )
													{
														var line = (string)null;
														var textures = new List<TextureSections.TextureSection>();
														while( ( line = reader.ReadLine() ) != null )
														{
															var values = line.Split();
															if( values[ 0 ] == "<Empty>" )
																textures.Add( new TextureSections.TextureSection( null, new Rectangle( 0, 0, int.Parse( values[ 1 ] ), int.Parse( values[ 2 ] ) ), Vector2.Zero ) );
															else
															{
																var texture = ContentLoad<Texture2D>( values[ 0 ] );
																if( texture != null )
																	textures.Add( new TextureSections.TextureSection( texture, new Rectangle( int.Parse( values[ 1 ] ), int.Parse( values[ 2 ] ), int.Parse( values[ 3 ] ), int.Parse( values[ 4 ] ) ), new Vector2( float.Parse( values[ 5 ], CultureInfo.InvariantCulture ), float.Parse( values[ 6 ], CultureInfo.InvariantCulture ) ) ) );
															}
														}
														if( textures.Count > 0 )
															contentDescriptor.Object = new TextureSections( textures );
													}
												}
												else
												{
													var start = ElapsedTicks;

													var texture2D = Texture2D.FromStream( GraphicsDevice, stream );

													if( texture2D != null )
													{
														LoadingTicks += ElapsedTicks - start;

														contentDescriptor.Object = new TextureSections( texture2D );
													}
												}
											}
											catch( Exception ) { }
										}
									}

									stream.Close();
								}
							}

							content = contentDescriptor.Object;

							// A successful load removes its 'base.extension' key from
							// notPreloaded, except while PreContentLoad is enumerating that map.
							if( content != null )
							{
								if( !removeFromNotPreloaded ) break;
								notPreloaded.Remove( baseName.ToLower() + ( string.IsNullOrEmpty( contentDescriptor.Extension ) ? "" : "." + contentDescriptor.Extension ) );
								break;
							}
						}
					}

					// A loaded variant of the wrong type does not end the search; the next
					// matching descriptor is tried. A single-section TextureSections counts as a
					// Texture2D.
					if( ( content is T ) || ( content is TextureSections && typeof( T ) == typeof( Texture2D ) && ( (TextureSections)content ).Count == 1 ) ) break;
				}

				// Assets are named after the base name, and an unnamed lone section texture is
				// named too.
				if( content is TextureSections && ( (TextureSections)content ).Name != baseName )
				{
					( (TextureSections)content ).Name = baseName;
					if( ( (TextureSections)content ).Count == 1 && ( (TextureSections)content )[ 0 ].Texture != null && string.IsNullOrEmpty( ( (TextureSections)content )[ 0 ].Texture.Name ) )
						( (TextureSections)content )[ 0 ].Texture.Name = baseName;
				}

				if( content is GraphicsResource && ( (GraphicsResource)content ).Name != baseName )
				{
					( (GraphicsResource)content ).Name = baseName;
				}

				if( content is SoundEffect && ( (SoundEffect)content ).Name != baseName )
				{
					( (SoundEffect)content ).Name = baseName;
				}

				// A Texture2D request gets the lone section's texture instead of the wrapper; any
				// other type mismatch yields null through 'as'.
				if( content is TextureSections && typeof( T ) == typeof( Texture2D ) && ( (TextureSections)content ).Count == 1 ) content = ( (TextureSections)content )[ 0 ].Texture;

				return content as T;
			}
		}

		/// <summary>
		/// Reads the whole stream, closes it and parses it. Any failure, including a null stream,
		/// returns settings, though fields parsed before the failure stay set.
		/// </summary>
		protected static object LoadSettings( System.IO.Stream stream, object settings )
		{
			try
			{
				var buffer = new byte[ stream.Length ];

				stream.Read( buffer, 0, (int)stream.Length );
				stream.Close();

				return LoadSettings( buffer, settings );
			}
			catch( Exception ) { if( stream != null ) stream.Close(); return settings; }
		}
		/// <summary>
		/// Reads the file through ContentLoad&lt;byte[]&gt;, so the tree lookup and XOR handling
		/// apply; a missing file returns settings unchanged.
		/// </summary>
		protected static object LoadSettings( string file, object settings )
		{
			try
			{
				return LoadSettings( Instance.ContentLoad<byte[]>( file ), settings );
			}
			catch( Exception ) { return settings; }
		}
		/// <summary>
		/// Parses whitespace-separated tokens line by line. A token '[Name]' selects the public
		/// field Name of settings, and the tokens after it set that field by its type until the
		/// next header. An unknown name selects no field, so its values are skipped. Errors outside
		/// the vector and list branches pass up to the calling overload.
		/// </summary>
		private static object LoadSettings( byte[] buffer, object settings )
		{
			var fieldInfo = (FieldInfo)null;

			#region here
			var lines = new string[] { };
			var values = new string[] { };
			try
			{
				var offset = 0;

				// Ignore possible UTF-8 preamble

				if( buffer.Length > 2 && buffer[ 0 ] == 0xEF && buffer[ 1 ] == 0xBB && buffer[ 2 ] == 0xBF )
					offset = 3;

				lines = Encoding.UTF8.GetString( buffer, offset, buffer.Length - offset ).Split( new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries );
			}
			catch( Exception ) { }

			for( var l = 0; l < lines.Length; l++ )
			{
				values = lines[ l ].Split( (char[])null, StringSplitOptions.RemoveEmptyEntries );

				for( var i = 0; i < values.Length; i++ )
				{
					if( values[ i ].StartsWith( "[" ) && EndsWith( values[ i ], "]" ) )
						fieldInfo = settings.GetType().GetField( values[ i ].Substring( 1, values[ i ].Length - 2 ) );
					else if( fieldInfo != null )
					{
						// Vectors take two, three or four tokens in a row, parsed as
						// invariant-culture floats: '[Offset]' then '1.5 2' sets Vector2(1.5, 2).
						// A bad or missing number leaves the field unchanged.
						if( fieldInfo.FieldType == typeof( Vector2 ) )
						{
							try
							{
								var value = new Vector2( float.Parse( values[ i ], CultureInfo.InvariantCulture ), 0 );
								i++;
								value.Y = float.Parse( values[ i ], CultureInfo.InvariantCulture );
								fieldInfo.SetValue( settings, value );
							}
							catch( Exception ) { }
						}
						else if( fieldInfo.FieldType == typeof( Vector3 ) )
						{
							try
							{
								var value = new Vector3( float.Parse( values[ i ], CultureInfo.InvariantCulture ), 0, 0 );
								i++;
								value.Y = float.Parse( values[ i ], CultureInfo.InvariantCulture );
								i++;
								value.Z = float.Parse( values[ i ], CultureInfo.InvariantCulture );
								fieldInfo.SetValue( settings, value );
							}
							catch( Exception ) { }
						}
						else if( fieldInfo.FieldType == typeof( Vector4 ) )
						{
							try
							{
								var value = new Vector4( float.Parse( values[ i ], CultureInfo.InvariantCulture ), 0, 0, 0 );
								i++;
								value.Y = float.Parse( values[ i ], CultureInfo.InvariantCulture );
								i++;
								value.Z = float.Parse( values[ i ], CultureInfo.InvariantCulture );
								i++;
								value.W = float.Parse( values[ i ], CultureInfo.InvariantCulture );
								fieldInfo.SetValue( settings, value );
							}
							catch( Exception ) { }
						}
						else if( fieldInfo.FieldType.GetInterface( typeof( System.Collections.IList ).Name, false ) != null )
						{
							try
							{
								var listFieldValue = fieldInfo.GetValue( settings ) as System.Collections.IList;
								var type = listFieldValue.GetType().GetGenericArguments()[ 0 ];
								while( !values[ i ].StartsWith( "[" ) )
								{
									if( type == typeof( string ) )
									{
										listFieldValue.Add( lines[ l ] );
										l++;
										i = 0;
										values = lines[ l ].Split( (char[])null, StringSplitOptions.RemoveEmptyEntries );
									}
									else
									{
										listFieldValue.Add( Convert.ChangeType( values[ i ], type, CultureInfo.InvariantCulture ) );
										i++;
										if( i >= values.Length )
										{
											l++;
											i = 0;
											values = lines[ l ].Split( (char[])null, StringSplitOptions.RemoveEmptyEntries );
										}
									}
								}
								// Steps back so the outer loop's increment lands on the header
								// token that ended the list.
								i--;
							}
							catch( Exception ) { }
						}
						else if( fieldInfo.FieldType.GetInterface( typeof( System.Collections.IDictionary ).Name, false ) != null )
						{
							var dictFieldValue = fieldInfo.GetValue( settings ) as System.Collections.IDictionary;
							var key = (object)null;
							var keyType = dictFieldValue.GetType().GetGenericArguments()[ 0 ];
							var valueType = dictFieldValue.GetType().GetGenericArguments()[ 1 ];
							while( !values[ i ].StartsWith( "[" ) && l < lines.Length )
							{
								var key2 = Convert.ChangeType( values[ i ], keyType, CultureInfo.InvariantCulture );
								var value = (object)null;
								try
								{
									value = Convert.ChangeType( values[ i + 1 ], valueType, CultureInfo.InvariantCulture );
									key = key2;
								}
								catch( IndexOutOfRangeException )
								{
									value = key2;
									key2 = key;
								}
								if( value is string && dictFieldValue[ key2 ] is string )
									value = ( (string)dictFieldValue[ key2 ] ) + " " + value;
								dictFieldValue[ key2 ] = value;
								i += 2;
								if( i >= values.Length )
								{
									l++;
									i = 0;
									if( l < lines.Length )
										values = lines[ l ].Split( (char[])null, StringSplitOptions.RemoveEmptyEntries );
								}
							}
							if( l < lines.Length )
								i--;
						}
						else if( fieldInfo.FieldType == typeof( string ) )
						{
							fieldInfo.SetValue( settings, Convert.ChangeType( lines[ l ], fieldInfo.FieldType, CultureInfo.InvariantCulture ) );
							i = values.Length;
						}
						else
							fieldInfo.SetValue( settings, Convert.ChangeType( values[ i ], fieldInfo.FieldType, CultureInfo.InvariantCulture ) );
					}
				}
			}
			#endregion

			return settings;
		}

		/// <summary>
		/// Opens path inside a per-user folder: the profile directory, then 'My Games', then the
		/// entry assembly's product name plus ProductNameAddition. FileMode.Open opens the file
		/// read-only; any other mode creates missing directories and opens it for writing. Any
		/// failure, such as a missing file or product attribute, returns null.
		/// </summary>
		public static System.IO.Stream OpenStorageStream( string path, System.IO.FileMode mode )
		{
			var stream = (System.IO.Stream)null;

			try
			{
				var appName = ( (AssemblyProductAttribute)Assembly.GetEntryAssembly().GetCustomAttributes( typeof( AssemblyProductAttribute ), false )[ 0 ] ).Product + VersionSettings.ProductNameAddition + '\\';
				var storagePath = Environment.GetFolderPath( Environment.SpecialFolder.UserProfile ) + "\\My Games";
				if( !string.IsNullOrEmpty( storagePath ) )
					storagePath.ToLower().EndsWith( Path.DirectorySeparatorChar + ".config" );

				storagePath = storagePath + '\\' + appName;

				// Paths are built with backslashes and converted afterwards, so callers may pass
				// backslash paths on any platform.
				if( '\\' != Path.DirectorySeparatorChar )
				{
					storagePath = storagePath.Replace( '\\', Path.DirectorySeparatorChar );
					path = path.Replace( '\\', Path.DirectorySeparatorChar );
				}

				if( mode == System.IO.FileMode.Open )
				{
					stream = new System.IO.FileStream( storagePath + path, System.IO.FileMode.Open, System.IO.FileAccess.Read );
				}
				else
				{
					var directory = Path.GetDirectoryName( path );
					if( !Directory.Exists( storagePath + directory ) )
						Directory.CreateDirectory( storagePath + directory );
					stream = new System.IO.FileStream( storagePath + path, mode, System.IO.FileAccess.Write );
				}
			}
			catch( Exception ) { }

			return stream;
		}

		/// <summary>
		/// Accepts backslash paths on any platform and returns the directory part with backslashes
		/// again, matching the names used in the content tree.
		/// </summary>
		protected static string PathGetDirectoryName( string name )
		{
			if( '\\' != Path.DirectorySeparatorChar )
				name = name.Replace( '\\', Path.DirectorySeparatorChar );

			name = Path.GetDirectoryName( name );

			if( Path.DirectorySeparatorChar != '\\' )
				name = name.Replace( Path.DirectorySeparatorChar, '\\' );

			return name;
		}

		/// <summary>
		/// Accepts backslash paths on any platform; the result has no directory part, so it needs
		/// no conversion back.
		/// </summary>
		protected static string PathGetFileNameWithoutExtension( string name )
		{
			if( '\\' != Path.DirectorySeparatorChar )
				name = name.Replace( '\\', Path.DirectorySeparatorChar );

			return Path.GetFileNameWithoutExtension( name );
		}

		protected static string PathGetFileName( string name )
		{
			if( '\\' != Path.DirectorySeparatorChar )
				name = name.Replace( '\\', Path.DirectorySeparatorChar );

			return Path.GetFileName( name );
		}

		bool _simulating;
		/// <summary>
		/// While true, Update grows simulationStep toward the next step.
		/// </summary>
		public bool Simulating
		{
			get { return _simulating; }
			protected set { _simulating = value; }
		}

		/// <summary>
		/// Fraction of a simulation step gathered so far; -1 means reset, which SimulationStep
		/// reports as 0.
		/// </summary>
		float simulationStep = -1;
		public float SimulationStep
		{
			get
			{
				return Math.Max( 0, simulationStep );
			}
		}

		/// <summary>
		/// On each step every SimulationStep0 handler runs before any SimulationStep1 handler.
		/// </summary>
		public event Action<GameTime> SimulationStep0;
		public event Action<GameTime> SimulationStep1;

		float _simulationStepsPerSecond;
		public float SimulationStepsPerSecond
		{
			get { return _simulationStepsPerSecond; }
			protected set { _simulationStepsPerSecond = value; }
		}

		/// <summary>
		/// After this, the first Update while Simulating starts from 1 and steps at once.
		/// </summary>
		protected void ResetSimulationTime()
		{
			simulationStep = -1;
		}

		/// <summary>
		/// Drops the gathered fraction without forcing an immediate step; a pending reset (-1) is
		/// kept.
		/// </summary>
		protected void ResetSimulationStep()
		{
			if( simulationStep != -1 )
				simulationStep = 0;
		}

		GameTime gameTime = new GameTime();

		protected override void Update( GameTime gameTime )
		{
			this.gameTime = gameTime;

			if( Simulating )
			{
				// Example at 60 steps per second with 1/120 s updates: after a reset, the first
				// update reaches 1.5 and steps; after that each update adds 0.5, so every second
				// update steps. At most one step runs per Update, and the remainder is discarded.
				if( simulationStep < 0 ) simulationStep = 1;
				simulationStep += SimulationStepsPerSecond * (float)gameTime.ElapsedGameTime.TotalSeconds;
			}

			// Components update before the step, and the step uses the same GameTime.
			base.Update( gameTime );

			if( simulationStep >= 1 )
			{
				DoSimulationStep();
			}
		}

		/// <summary>
		/// Runs one step at once and sets the accumulator to 0; handlers get the GameTime of the
		/// latest Update, or a default one before any Update.
		/// </summary>
		public void DoSimulationStep()
		{
			simulationStep = 0;

			var invokeOrdered = (Action<Action<GameTime>>)( ( simulationStepHandlers ) =>
				{
					if( simulationStepHandlers != null )
					{
						var delegates = new List<KeyValuePair<int, Action<GameTime>>>();

						var j = 0;
						foreach( Action<GameTime> invocation in simulationStepHandlers.GetInvocationList() )
						{
							// Handlers whose target is not IUpdateable get int.MinValue,
							// int.MinValue + 1 and so on in subscription order, so they run first
							// and keep that order. IUpdateable targets sort by UpdateOrder.
							// List.Sort is not stable, so handlers with equal UpdateOrder have no
							// fixed order.
							var orderGameObject = int.MinValue + j;
							if( invocation.Target is IUpdateable ) orderGameObject = ( (IUpdateable)invocation.Target ).UpdateOrder;
							else j++;

							delegates.Add( new KeyValuePair<int, Action<GameTime>>( orderGameObject, invocation ) );
						}
						delegates.Sort( ( KeyValuePair<int, Action<GameTime>> a, KeyValuePair<int, Action<GameTime>> b ) => { return a.Key.CompareTo( b.Key ); } );

						foreach( var d in delegates ) d.Value( gameTime );
					}
				} );
			invokeOrdered( SimulationStep0 );
			invokeOrdered( SimulationStep1 );
		}

		/// <summary>
		/// Rotates counterclockwise when y points up: (1, 0) turned by pi/2 gives about (0, 1). A
		/// zero angle returns the input exactly, with no rounding.
		/// </summary>
		public static Vector2 Rotate( Vector2 vector, float radians )
		{
			if( radians == 0 )
				return vector;

			var s = Math.Sin( radians );
			var c = Math.Cos( radians );

			return new Vector2( (float)( c * vector.X - s * vector.Y ), (float)( s * vector.X + c * vector.Y ) );
		}

		/// <summary>
		/// Ordinal suffix test, character by character, unlike the culture-aware default of
		/// string.EndsWith(string). An empty rhs always matches, and 'a.xnb' matches '.xnb' by
		/// comparing the last four characters.
		/// </summary>
		public static bool EndsWith( string lhs, string rhs )
		{
			if( rhs == "" ) return true;

			int a = lhs.Length;
			int b = rhs.Length;

			if( a < b )
				return false;

			for( int i = b; i > 0; --i )
				if( lhs[ a - i ] != rhs[ b - i ] )
					return false;

			return true;
		}
	}
}
