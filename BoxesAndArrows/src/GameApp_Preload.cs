/*
 * Walks every registered tile, groups the runtime tile types by the content folder each tile
 * names, and for each folder hands that folder's type set to a Condition tree kept in the preload
 * dictionary under the folder path. The tree is built the first time a path is seen and reused
 * after that, so later Preload constructions over the same folders skip construction and only call
 * Process again. The tree's root carries a flat list of "@"-prefixed keys, filled only when the
 * preload dictionary is still empty, and its children pair tile types with lists of name parts.
 * SortedSpriteBatch.checkAnimationSliceCount is static state that this constructor switches off
 * around each Process call and back on afterwards.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Game
{
    public partial class GameApp : Game
    {
        private partial class Preload
        {
            /// <summary>
            /// All work happens in the constructor, so creating a Preload instance is what triggers
            /// the per-folder processing; it returns nothing and leaves its results in the preload
            /// dictionary and in whatever Process does.
            /// </summary>
            public Preload()
            {
                // With no registered tiles, nothing is grouped, the preload dictionary is left as
                // it was and no Process call is made, so the sprite batch flag is never touched
                // either.
                if (Tile.Tiles.Count > 0)
                {
                    // Maps each content folder to a dictionary used only as a set of tile types;
                    // the values stay null and only the keys are read later. For example, two
                    // Crate tiles and a Money tile in folder "A" plus a Money tile in folder "B"
                    // give { "A": {Crate, Money}, "B": {Money} }.
                    Dictionary<string, Dictionary<Type, object>> foldersTiles = new Dictionary<string, Dictionary<Type, object>>();
                    // Tile.Tiles is only read here; the loop needs every tile to expose a
                    // ContentFolder, which becomes a dictionary key, so a null folder would make
                    // the key lookup throw.
                    foreach (Tile tile in Tile.Tiles) {
                        // The initial null is replaced by TryGetValue on every pass, whether the
                        // folder is found or not.
                        Dictionary<Type, object> tiles = null;
                        // On a miss the new set is both stored under the folder and kept in tiles,
                        // so the assignment below writes into the stored set without a second
                        // lookup.
                        if (!foldersTiles.TryGetValue(tile.ContentFolder, out tiles)) {
                            foldersTiles[tile.ContentFolder] = tiles = new Dictionary<Type, object>();
                        }
                        // GetType returns the runtime type, so each concrete tile class is
                        // recorded as itself rather than as Tile; assigning through the indexer
                        // makes repeated tiles of one type in one folder collapse to a single key
                        // instead of throwing.
                        tiles[tile.GetType()] = null;
                    }

                    // Holds the tree for the folder in the current pass, taken either from the
                    // preload dictionary or from the construction below; it is overwritten on
                    // every pass and only used inside that pass.
                    Condition result = null;
                    // Folders are visited in the dictionary's enumeration order, which decides
                    // which new folder is first to reach an empty preload dictionary and so which
                    // one receives the "@" keys below.
                    foreach (KeyValuePair<string, Dictionary<Type, object>> folder in foldersTiles)
                    {
                        // Lists of name parts shared by the child conditions below. Their sizes
                        // are color 2, directionIdle 4, directionIndexIdle 5, doEffect 1, idle 1,
                        // indexIdle 2, indexIdleDoEffectIdle 3, walk 1 and stuck 1. The lists
                        // whose first entry is "" offer an empty part as one of their choices,
                        // which the lists without it do not. They are re-created on every pass but
                        // only read when a new tree is built for a path.
                        string[]
                            color = { "", "_Color" },
                            directionIdle = { "_Down", "_Left", "_Right", "_Up" },
                            directionIndexIdle = { "", "_Down", "_Left", "_Right", "_Up" },
                            doEffect = { "_DoEffect" },
                            idle = { "_Idle" },
                            indexIdle = { "", "_Idle" },
                            indexIdleDoEffectIdle = { "", "_DoEffect", "_Idle" },
                            walk = { "_Walk" },
                            stuck = { "_Stuck" };

                        // The folder path is the cache key and is also passed to Process, so two
                        // tiles map to the same tree only when their ContentFolder strings match
                        // exactly.
                        string path = folder.Key;
                        // This set holds only the tile types found in this folder, and it is what
                        // Process receives for the folder.
                        Dictionary<Type, object> tileTypes = folder.Value;

                        // A cached tree is reused untouched: the construction below runs once per
                        // distinct path, and a later Preload over the same folder skips straight
                        // to the Process call with that folder's current type set.
                        if (!preload.TryGetValue(path, out result))
                        {
                            // Only the keys of this dictionary matter; every value is null and the
                            // dictionary serves as an ordered-insert set of names for the root
                            // condition.
                            Dictionary<string, object> mixedkeys;
                            // The "@" keys are filled in only while the preload dictionary has no
                            // entries, which means just for the first folder whose tree is built
                            // into an empty dictionary; every other new folder gets an empty key
                            // list. If the dictionary already holds trees from an earlier Preload,
                            // no newly seen folder receives these keys at all.
                            if (preload.Count == 0)
                            {
                                // Collects the names from the settings first and then the fixed
                                // names below, in that insertion order.
                                mixedkeys = new Dictionary<string, object>();

                                // Reads the settings through the static Instance cast to GameApp,
                                // so the game instance must already be set and hold loaded
                                // settings when the first tree is built; only the value side of
                                // each pair is used here, the key is ignored.
                                foreach (KeyValuePair<string, string> attachedTiles in ((GameApp)Instance).Settings.AttachedDecorativeTiles)
                                {
                                    // String.Split with no arguments splits on white space, so a
                                    // value such as "Vine Moss" yields two names; runs of several
                                    // spaces in a row produce empty strings, which then become the
                                    // keys "@" and "@_Idle".
                                    foreach (string animationName in attachedTiles.Value.Split())
                                    {
                                        if (!mixedkeys.ContainsKey(animationName))
                                        {
                                            // Each name produces two keys, the plain one and one
                                            // ending in _Idle, so "Vine Moss" gives "@Vine",
                                            // "@Vine_Idle", "@Moss" and "@Moss_Idle"; indexer
                                            // assignment means a name listed in several settings
                                            // entries still leaves one key of each form.
                                            mixedkeys["@" + animationName] = null;
                                            // The _Idle key is added alongside the plain one for
                                            // every attached name, matching how most of the fixed
                                            // names below come in pairs.
                                            mixedkeys["@" + animationName + "_Idle"] = null;
                                        }
                                    }
                                }

                                // Fixed names that are always added after the attached ones. Of
                                // these twenty-two, @Empty_0 and @Border have no _Idle partner;
                                // the remaining twenty each get one in the two groups that follow.
                                mixedkeys["@Empty_0"] = null;
                                // Written with the same "@" prefix as the attached names, so all
                                // entries of the root key list share one form.
                                mixedkeys["@Border"] = null;
                                // Indexer assignment here also means an attached settings name
                                // that matches one of these fixed names causes no error, since the
                                // key is simply set again.
                                mixedkeys["@Valid"] = null;
                                mixedkeys["@Invalid"] = null;
                                mixedkeys["@CantPlace"] = null;
                                mixedkeys["@CantPlaceBlocked"] = null;
                                // The names in this stretch, up to @CharacterChangeTarget, are the
                                // ones whose _Idle forms make up the Checks group below.
                                mixedkeys["@CanChangeOrder"] = null;
                                mixedkeys["@CanChangeOrderMap"] = null;
                                mixedkeys["@CharacterChangeSource"] = null;
                                mixedkeys["@CharacterChangeTrail"] = null;
                                mixedkeys["@CharacterChangeTarget"] = null;
                                // From here to @OrderReplaced are the eleven names whose _Idle
                                // forms make up the Messages group below.
                                mixedkeys["@PutBack"] = null;
                                mixedkeys["@CanvasLost"] = null;
                                mixedkeys["@CanvasWon"] = null;
                                mixedkeys["@PlacedMap"] = null;
                                mixedkeys["@Picked"] = null;
                                mixedkeys["@PickedMap"] = null;
                                mixedkeys["@Discarded"] = null;
                                mixedkeys["@DiscardedMap"] = null;
                                mixedkeys["@DiscardedTrail"] = null;
                                mixedkeys["@OrderTaken"] = null;
                                mixedkeys["@OrderReplaced"] = null;

                                // Checks
                                mixedkeys["@Valid_Idle"] = null;
                                // The Checks group holds nine _Idle keys, one for each name from
                                // @Valid through @CharacterChangeTarget above.
                                mixedkeys["@Invalid_Idle"] = null;
                                mixedkeys["@CantPlace_Idle"] = null;
                                mixedkeys["@CantPlaceBlocked_Idle"] = null;
                                mixedkeys["@CanChangeOrder_Idle"] = null;
                                mixedkeys["@CanChangeOrderMap_Idle"] = null;
                                mixedkeys["@CharacterChangeSource_Idle"] = null;
                                mixedkeys["@CharacterChangeTrail_Idle"] = null;
                                // Each key in this group has a matching plain key earlier, so
                                // adding or removing a name means editing both places to keep the
                                // pairs aligned.
                                mixedkeys["@CharacterChangeTarget_Idle"] = null;

                                // Messages
                                mixedkeys["@PutBack_Idle"] = null;
                                // The Messages group holds eleven _Idle keys, one for each name
                                // from @PutBack through @OrderReplaced above; together with the
                                // nine Checks keys that makes twenty _Idle partners for the
                                // twenty-two plain fixed names.
                                mixedkeys["@CanvasLost_Idle"] = null;
                                mixedkeys["@CanvasWon_Idle"] = null;
                                mixedkeys["@PlacedMap_Idle"] = null;
                                mixedkeys["@Picked_Idle"] = null;
                                mixedkeys["@PickedMap_Idle"] = null;
                                mixedkeys["@Discarded_Idle"] = null;
                                mixedkeys["@DiscardedMap_Idle"] = null;
                                mixedkeys["@DiscardedTrail_Idle"] = null;
                                mixedkeys["@OrderTaken_Idle"] = null;
                                // After this, with no attached names in the settings, the list
                                // holds exactly forty-two fixed keys: twenty-two plain and twenty
                                // _Idle.
                                mixedkeys["@OrderReplaced_Idle"] = null;
                            }
                            else
                                mixedkeys = new Dictionary<string, object>();

                            // Builds and caches the tree in one statement, so result points at the
                            // stored object. The root has no types and a single name list made
                            // from mixedkeys.Keys, which is empty for every folder but the first.
                            // Its children each pair one or more tile types with a
                            // NameCombinations built from a base name and some of the part lists
                            // above; several pass the four direction variants of FurEgg, Lizard or
                            // Robot together, and some carry nested children of their own. Parents
                            // whose only name list is { "" } give nothing of their own beyond an
                            // empty part and mainly group their nested conditions.
                            preload[path] = result = new
                                Condition(null,
                                new NameCombinations(new ICollection<string>[] { mixedkeys.Keys }),
                                new Condition[] {
                                #region Conditional pre-load
                                #region Sprite Conditions
                                new
                                Condition(new Type[] { typeof(FurEgg_Down), typeof(FurEgg_Left), typeof(FurEgg_Right), typeof(FurEgg_Up) },
                                new NameCombinations(new string[][] { new string[] { typeof(FurEgg).Name },
                                                      directionIdle,
                                                      idle })),

                                new
                                Condition(new Type[] { typeof(FurEgg_Down), typeof(FurEgg_Left), typeof(FurEgg_Right), typeof(FurEgg_Up) },
                                new NameCombinations(new string[][] { new string[] { typeof(FurEgg).Name },
                                                      walk,
                                                      directionIdle })),

                                new
                                Condition(new Type[] { typeof(FurEgg_Down), typeof(FurEgg_Left), typeof(FurEgg_Right), typeof(FurEgg_Up) },
                                new NameCombinations(new string[][] { new string[] { typeof(FurEgg).Name },
                                                      directionIdle,
                                                      stuck })),

                                new
                                Condition(new Type[] { typeof(Lizard_Down), typeof(Lizard_Left), typeof(Lizard_Right), typeof(Lizard_Up) },
                                new NameCombinations(new string[][] { new string[] { typeof(Lizard).Name },
                                                      directionIdle,
                                                      idle })),

                                new
                                Condition(new Type[] { typeof(Lizard_Down), typeof(Lizard_Left), typeof(Lizard_Right), typeof(Lizard_Up) },
                                new NameCombinations(new string[][] { new string[] { typeof(Lizard).Name },
                                                      walk,
                                                      directionIdle })),

                                new
                                Condition(new Type[] { typeof(Lizard_Down), typeof(Lizard_Left), typeof(Lizard_Right), typeof(Lizard_Up) },
                                new NameCombinations(new string[][] { new string[] { typeof(Lizard).Name },
                                                      directionIdle,
                                                      stuck })),

                                new
                                Condition(new Type[] { typeof(Robot_Down), typeof(Robot_Left), typeof(Robot_Right), typeof(Robot_Up) },
                                new NameCombinations(new string[][] { new string[] { typeof(Robot).Name },
                                                      directionIdle,
                                                      idle })),

                                new
                                Condition(new Type[] { typeof(Robot_Down), typeof(Robot_Left), typeof(Robot_Right), typeof(Robot_Up) },
                                new NameCombinations(new string[][] { new string[] { typeof(Robot).Name },
                                                      walk,
                                                      directionIdle })),

                                new
                                Condition(new Type[] { typeof(Robot_Down), typeof(Robot_Left), typeof(Robot_Right), typeof(Robot_Up) },
                                new NameCombinations(new string[][] { new string[] { typeof(Robot).Name },
                                                      directionIdle,
                                                      stuck })),

                                new
                                Condition(new Type[] { typeof(BlockTile) },
                                new NameCombinations(new string[][] { new string[] { typeof(BlockedTile).Name }, indexIdleDoEffectIdle })),

                                new
                                Condition(new Type[] { typeof(BlockTile) },
                                new NameCombinations(new string[][] { new string[] { typeof(Lizard).Name + "_" + typeof(BlockTile).Name }, directionIdle })),
                                #endregion
                                #region Teleport Conditions
                                new
                                Condition(new Type[] { typeof(Crate) },
                                new NameCombinations(new string[][] { new string[] { typeof(Crate).Name },
                                                      doEffect,
                                                      directionIndexIdle }),
                                new Condition[]
                                {
                                    new
                                    Condition(new Type[] { typeof(FurEgg_Down), typeof(FurEgg_Left), typeof(FurEgg_Right), typeof(FurEgg_Up) },
                                    new NameCombinations(new string[][] { new string[] { typeof(FurEgg).Name + "_" + typeof(Crate).Name },
                                                           directionIdle })),

                                    new
                                    Condition(new Type[] { typeof(Lizard_Down), typeof(Lizard_Left), typeof(Lizard_Right), typeof(Lizard_Up) },
                                    new NameCombinations(new string[][] { new string[] { typeof(Lizard).Name + "_" + typeof(Crate).Name },
                                                           directionIdle })),

                                    new
                                    Condition(new Type[] { typeof(Robot_Down), typeof(Robot_Left), typeof(Robot_Right), typeof(Robot_Up) },
                                    new NameCombinations(new string[][] { new string[] { typeof(Robot).Name + "_" + typeof(Crate).Name },
                                                           directionIdle }))
                                }),

                                new
                                Condition(new Type[] { typeof(DestroyCrate) },
                                new NameCombinations(new string[][] { new string[] { typeof(DestroyCrate).Name },
                                                      doEffect,
                                                      directionIndexIdle })),

                                new
                                Condition(new Type[] { typeof(DestroyCrate) },
                                new NameCombinations(new string[][] { new string[] { typeof(DestroyedCrate).Name },
                                                      indexIdle })),

                                new
                                Condition(new Type[] { typeof(DestroyCrate) },
                                new NameCombinations(new string[][] { new string[] { typeof(Lizard).Name + "_" + typeof(DestroyCrate).Name },
                                                      directionIdle })),
                                #endregion
                                #region End-Level Conditions
                                new
                                Condition(new Type[] { typeof(DoorClosed), typeof(DoorOpen) },
                                new NameCombinations(new string[][] { new string[] { typeof(DoorClosed).Name, typeof(DoorOpen).Name },
                                                       color,
                                                       indexIdleDoEffectIdle }),
                                new[] {
                                    new
                                    Condition(new Type[] { typeof(Crate) },
                                    new NameCombinations(new string[][] { new string[] { typeof(Crate).Name + "In" + typeof(DoorClosed).Name },
                                                           indexIdleDoEffectIdle }))
                                }),

                                new
                                Condition(new Type[] { typeof(Exit) },
                                new NameCombinations(new string[][] { new string[] { "" } }),
                                new Condition[] {
                                    new
                                    Condition(new Type[] { typeof(FurEgg_Down), typeof(FurEgg_Left), typeof(FurEgg_Right), typeof(FurEgg_Up) },
                                    new NameCombinations(new string[][] { new string[] { typeof(FurEgg).Name + "In" + typeof(Exit).Name },
                                                           directionIdle,
                                                           indexIdleDoEffectIdle })),
                                    new
                                    Condition(new Type[] { typeof(Lizard_Down), typeof(Lizard_Left), typeof(Lizard_Right), typeof(Lizard_Up) },
                                    new NameCombinations(new string[][] { new string[] { typeof(Lizard).Name + "In" + typeof(Exit).Name },
                                                           directionIdle,
                                                           indexIdleDoEffectIdle })),
                                    new
                                    Condition(new Type[] { typeof(Robot_Down), typeof(Robot_Left), typeof(Robot_Right), typeof(Robot_Up) },
                                    new NameCombinations(new string[][] { new string[] { typeof(Robot).Name + "In" + typeof(Exit).Name },
                                                           directionIdle,
                                                           indexIdleDoEffectIdle }))
                                }),

                                new
                                Condition(new Type[] { typeof(GateFurEggD) },
                                new NameCombinations(new string[][] { new string[] { "" } }),
                                new Condition[] {
                                    new
                                    Condition(new Type[] { typeof(Lizard_Down), typeof(Lizard_Left), typeof(Lizard_Right), typeof(Lizard_Up) },
                                    new NameCombinations(new string[][] { new string[] { typeof(Lizard).Name + "In" + typeof(GateFurEggD).Name },
                                                           directionIdle,
                                                           indexIdleDoEffectIdle })),
                                    new
                                    Condition(new Type[] { typeof(Robot_Down), typeof(Robot_Left), typeof(Robot_Right), typeof(Robot_Up) },
                                    new NameCombinations(new string[][] { new string[] { typeof(Robot).Name + "In" + typeof(GateFurEggD).Name },
                                                           directionIdle,
                                                           indexIdleDoEffectIdle }))
                                }),

                                new
                                Condition(new Type[] { typeof(GateLizardD) },
                                new NameCombinations(new string[][] { new string[] { "" } }),
                                new Condition[] {

                                    new
                                    Condition(new Type[] { typeof(FurEgg_Down), typeof(FurEgg_Left), typeof(FurEgg_Right), typeof(FurEgg_Up) },
                                    new NameCombinations(new string[][] { new string[] { typeof(FurEgg).Name + "In" + typeof(GateLizardD).Name },
                                                           directionIdle,
                                                           indexIdleDoEffectIdle })),
                                    new
                                    Condition(new Type[] { typeof(Robot_Down), typeof(Robot_Left), typeof(Robot_Right), typeof(Robot_Up) },
                                    new NameCombinations(new string[][] { new string[] { typeof(Robot).Name + "In" + typeof(GateLizardD).Name },
                                                           directionIdle,
                                                           indexIdleDoEffectIdle }))
                                }),

                                new
                                Condition(new Type[] { typeof(GateRobotD) },
                                new NameCombinations(new string[][] { new string[] { "" } }),
                                new Condition[] {

                                    new
                                    Condition(new Type[] { typeof(FurEgg_Down), typeof(FurEgg_Left), typeof(FurEgg_Right), typeof(FurEgg_Up) },
                                    new NameCombinations(new string[][] { new string[] { typeof(FurEgg).Name + "In" + typeof(GateRobotD).Name },
                                                           directionIdle,
                                                           indexIdleDoEffectIdle })),
                                    new
                                    Condition(new Type[] { typeof(Lizard_Down), typeof(Lizard_Left), typeof(Lizard_Right), typeof(Lizard_Up) },
                                    new NameCombinations(new string[][] { new string[] { typeof(Lizard).Name + "In" + typeof(GateRobotD).Name },
                                                           directionIdle,
                                                           indexIdleDoEffectIdle }))
                                }),

                                new
                                Condition(new Type[] { typeof(HoleClosed), typeof(HoleOpen) },
                                new NameCombinations(new string[][] { new string[] { typeof(HoleClosed).Name, typeof(HoleOpen).Name },
                                                       color,
                                                       indexIdleDoEffectIdle })),

                                new
                                Condition(new Type[] { typeof(HoleClosed), typeof(HoleOpen) },
                                new NameCombinations(new string[][] { new string[] { typeof(HoleOpen).Name},
                                                       color,
                                                       new [] { "_" + typeof(Crate).Name },
                                                       doEffect })),

                                new
                                Condition(new Type[] { typeof(Hole), typeof(HoleClosed), typeof(HoleOpen) },
                                new NameCombinations(new string[][] { new string[] { "" } }),
                                new Condition[] {
                                    new
                                    Condition(new Type[] { typeof(Crate) },
                                    new NameCombinations(new string[][] { new string[] { typeof(Crate).Name + "In" + typeof(Hole).Name },
                                                           indexIdleDoEffectIdle })),
                                    new
                                    Condition(new Type[] { typeof(Crate) },
                                    new NameCombinations(new string[][] { new string[] { typeof(Crate).Name + "In" + typeof(HoleOpen).Name },
                                                           indexIdleDoEffectIdle })),

                                    new
                                    Condition(new Type[] { typeof(FurEgg_Down), typeof(FurEgg_Left), typeof(FurEgg_Right), typeof(FurEgg_Up) },
                                    new NameCombinations(new string[][] { new string[] { typeof(FurEgg).Name + "In" + typeof(Hole).Name },
                                                           directionIdle,
                                                           indexIdleDoEffectIdle })),
                                    new
                                    Condition(new Type[] { typeof(Lizard_Down), typeof(Lizard_Left), typeof(Lizard_Right), typeof(Lizard_Up) },
                                    new NameCombinations(new string[][] { new string[] { typeof(Lizard).Name + "In" + typeof(Hole).Name },
                                                           directionIdle,
                                                           indexIdleDoEffectIdle })),
                                    new
                                    Condition(new Type[] { typeof(Robot_Down), typeof(Robot_Left), typeof(Robot_Right), typeof(Robot_Up) },
                                    new NameCombinations(new string[][] { new string[] { typeof(Robot).Name + "In" + typeof(Hole).Name },
                                                           directionIdle,
                                                           indexIdleDoEffectIdle }))
                                }),
                                #endregion
                                #region Simple Conditions
                                new
                                Condition(new Type[] { typeof(Money) },
                                new NameCombinations(new string[][] { new string[] { typeof(Money).Name },
                                                      doEffect,
                                                      directionIndexIdle }),
                                new
                                Condition[] {
                                    new
                                    Condition(new Type[] { typeof(FurEgg_Down), typeof(FurEgg_Left), typeof(FurEgg_Right), typeof(FurEgg_Up) },
                                    new NameCombinations(new string[][] { new string[] { typeof(FurEgg).Name + "_" + typeof(Money).Name },
                                                           directionIdle })),
                                    new
                                    Condition(new Type[] { typeof(Lizard_Down), typeof(Lizard_Left), typeof(Lizard_Right), typeof(Lizard_Up) },
                                    new NameCombinations(new string[][] { new string[] { typeof(Lizard).Name + "_" + typeof(Money).Name },
                                                           directionIdle })),
                                    new
                                    Condition(new Type[] { typeof(Robot_Down), typeof(Robot_Left), typeof(Robot_Right), typeof(Robot_Up) },
                                    new NameCombinations(new string[][] { new string[] { typeof(Robot).Name + "_" + typeof(Money).Name },
                                                           directionIdle }))
                                }),

                                new
                                Condition(new Type[] { typeof(Money) },
                                new NameCombinations(new string[][] { new string[] { typeof(TakenMoney).Name },
                                                      indexIdle })),

                                new
                                Condition(new Type[] { typeof(Mushrooms) },
                                new NameCombinations(new string[][] { new string[] { typeof(Mushrooms).Name },
                                                      doEffect,
                                                      directionIndexIdle })),

                                new
                                Condition(new Type[] { typeof(Mushrooms) },
                                new NameCombinations(new string[][] { new string[] { typeof(FurEgg).Name + "_" + typeof(Mushrooms).Name }, directionIdle })),

                                new
                                Condition(new Type[] { typeof(Mushrooms) },
                                new NameCombinations(new string[][] { new string[] { typeof(EatenMushrooms).Name }, indexIdle })),

                                new
                                Condition(new Type[] { typeof(Obstacle) },
                                new NameCombinations(new string[][] { new string[] { typeof(Obstacle).Name + "_PostDoEffect" }, new string[] { "" } })),

                                new
                                Condition(new Type[] { typeof(Obstacle) },
                                new NameCombinations(new string[][] { new string[] { typeof(Obstacle).Name },
                                                      doEffect,
                                                      directionIndexIdle }),
                                new
                                Condition[] {
                                new
                                Condition(new Type[] { typeof(FurEgg_Down), typeof(FurEgg_Left), typeof(FurEgg_Right), typeof(FurEgg_Up) },
                                new NameCombinations(new string[][] { new string[] { typeof(Obstacle).Name + doEffect[0] + "_" + typeof(FurEgg).Name }, directionIndexIdle })),

                                new
                                Condition(new Type[] { typeof(FurEgg_Down), typeof(FurEgg_Left), typeof(FurEgg_Right), typeof(FurEgg_Up) },
                                new NameCombinations(new string[][] { new string[] { typeof(FurEgg).Name + "_" + typeof(Obstacle).Name }, directionIdle })),

                                new
                                Condition(new Type[] { typeof(Robot_Down), typeof(Robot_Left), typeof(Robot_Right), typeof(Robot_Up) },
                                new NameCombinations(new string[][] { new string[] { typeof(Obstacle).Name + doEffect[0] + "_" + typeof(Robot).Name }, directionIndexIdle })),

                                new
                                Condition(new Type[] { typeof(Robot_Down), typeof(Robot_Left), typeof(Robot_Right), typeof(Robot_Up) },
                                new NameCombinations(new string[][] { new string[] { typeof(Robot).Name + "_" + typeof(Obstacle).Name }, directionIdle })) }),

                                new
                                Condition(new Type[] { typeof(RegrowingMushrooms) },
                                new NameCombinations(new string[][] { new string[] { typeof(RegrowingMushrooms).Name },
                                                      doEffect,
                                                      directionIndexIdle })),

                                new
                                Condition(new Type[] { typeof(RegrowingMushrooms) },
                                new NameCombinations(new string[][] { new string[] { typeof(FurEgg).Name + "_" + typeof(RegrowingMushrooms).Name }, directionIdle })),

                                new
                                Condition(new Type[] { typeof(Switch) },
                                new NameCombinations(new string[][] { new string[] { typeof(SwitchedSwitch).Name },
                                                      color,
                                                      indexIdleDoEffectIdle })),

                                new
                                Condition(new Type[] { typeof(Switch) },
                                new NameCombinations(new string[][] { new string[] { typeof(SwitchedSwitch).Name },
                                                      color,
                                                      doEffect,
                                                      directionIdle })),

                                new
                                Condition(new Type[] { typeof(Switch) },
                                new NameCombinations(new string[][] { new string[] { typeof(Robot).Name + "_" + typeof(Switch).Name }, directionIdle })),

                                new
                                Condition(new Type[] { typeof(ToggleSwitch) },
                                new NameCombinations(new string[][] { new string[] { typeof(ToggleSwitch).Name },
                                                      color,
                                                      indexIdleDoEffectIdle })),

                                new
                                Condition(new Type[] { typeof(ToggleSwitch) },
                                new NameCombinations(new string[][] { new string[] { typeof(ToggleSwitch).Name },
                                                      color,
                                                      doEffect,
                                                      directionIdle })),

                                new
                                Condition(new Type[] { typeof(ToggleSwitch) },
                                new NameCombinations(new string[][] { new string[] { typeof(SwitchedToggleSwitch).Name },
                                                      color,
                                                      indexIdleDoEffectIdle })),

                                new
                                Condition(new Type[] { typeof(ToggleSwitch) },
                                new NameCombinations(new string[][] { new string[] { typeof(SwitchedToggleSwitch).Name },
                                                      color,
                                                      doEffect,
                                                      directionIdle })),

                                new
                                Condition(new Type[] { typeof(ToggleSwitch) },
                                new NameCombinations(new string[][] { new string[] { typeof(Robot).Name + "_" },
                                                       new string[] { typeof(ToggleSwitch).Name, typeof(SwitchedToggleSwitch).Name },
                                                       directionIdle })),

                                new
                                Condition(new Type[] { typeof(WeightSwitch) },
                                new NameCombinations(new string[][] { new string[] { typeof(WeightedWeightSwitch).Name },
                                                       color,
                                                       indexIdle }))
                                #endregion
                                #endregion
                                });
                        }
                        // The static slice-count check on the sprite batch is turned off only for
                        // the span of this Process call. Because there is no try/finally, an
                        // exception thrown by Process leaves the flag false for all later drawing,
                        // and the exception leaves the constructor with any remaining folders
                        // unprocessed.
                        SortedSpriteBatch.checkAnimationSliceCount = false;
                        // Runs on every pass, for new and cached trees alike, passing the folder
                        // path and the set of tile types gathered for that folder; a tree built
                        // for one folder is always processed with the types of that same folder.
                        result.Process(path, tileTypes);
                        // Restored right after each folder rather than once at the end, so the
                        // flag is true again between folders and whenever the constructor returns
                        // normally.
                        SortedSpriteBatch.checkAnimationSliceCount = true;
                    }
                }
            }
        }
    }
}
