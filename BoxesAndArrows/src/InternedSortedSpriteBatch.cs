/*
 * Pools sprite batches by content folder and name. A disposed instance is parked in a static queue
 * instead of being freed, and CreateInstance hands a parked one back after resetting its state.
 * While Parent is set, drawing, position, animation speed, sorting, animation changes and disposal
 * are forwarded to that parent, so the instance acts as a proxy for it. A single DelayedDisposer
 * game component frees parked instances one at a time at DisposalsPerSecond and trims the queue to
 * MaxDelayedDisposals. The file also defines a closed door that alternates its open-idle
 * animation, and a switch whose switched form is SwitchedSwitch.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Game;

namespace Game {
    public sealed class InternedSortedSpriteBatch : SortedSpriteBatch {

        private class DelayedDisposer : GameComponent {
            private double timeSinceLastDisposal = 0;
            /// <summary>
            /// The static constructor runs before the first call to Add and creates the one
            /// instance. That instance registers itself with the game's component list, so it
            /// receives Update each frame from then on.
            /// </summary>
            static DelayedDisposer() { new DelayedDisposer(); }
            private DelayedDisposer() : base(global::Game.Game.Instance) {
                global::Game.Game.Instance.Components.Add(this);
                this.Initialize();
            }
            /// <summary>
            /// Reached from _InvokeBaseDispose while Parent is still set. Parent is cleared first
            /// on every path, so the later _InvokeBaseDispose calls really dispose instead of
            /// coming back here.
            /// </summary>
            public static void Add(InternedSortedSpriteBatch internedSortedSpriteBatch) {
                // With no particle emitters present, this instance is freed at once, the whole
                // queue is emptied, and all three statistics counters are reset.
                if (Particle.Emitters.Count == 0) {
                    internedSortedSpriteBatch.Parent = null;
                    internedSortedSpriteBatch._InvokeBaseDispose(true);
                    // The outer loop repeats the dictionary scan until the total reaches zero; the
                    // break ends the scan as soon as nothing is left.
                    while (InternedSortedSpriteBatch.delayedCount > 0) {
                        foreach (KeyValuePair<string, LinkedList<InternedSortedSpriteBatch>> pair in InternedSortedSpriteBatch.delayedDispose) {
                            while (InternedSortedSpriteBatch.delayedCount > 0 && pair.Value.Count > 0) {
                                pair.Value.First.Value._InvokeBaseDispose(true);
                                pair.Value.RemoveFirst();
                                InternedSortedSpriteBatch.delayedCount--;
                            }
                            if (InternedSortedSpriteBatch.delayedCount == 0) { break; }
                        }
                    }
                    InternedSortedSpriteBatch.DisposedCount = 0;
                    InternedSortedSpriteBatch.ReusedCount = 0;
                    InternedSortedSpriteBatch.CreatedCount = 0;
                    return;
                }
                // A negative or infinite rate turns parking off, and the instance is freed
                // immediately.
                if (InternedSortedSpriteBatch.DisposalsPerSecond < 0f || float.IsInfinity(InternedSortedSpriteBatch.DisposalsPerSecond)) {
                    internedSortedSpriteBatch.Parent = null;
                    internedSortedSpriteBatch._InvokeBaseDispose(true);
                    return;
                }
                // Parked instances are disabled and hidden so they neither update nor draw while
                // they wait.
                internedSortedSpriteBatch.Parent = null;
                internedSortedSpriteBatch.Enabled = false;
                internedSortedSpriteBatch.Visible = false;
                // The key must be built the same way as in CreateInstance, or parked instances are
                // never found for reuse.
                string key = internedSortedSpriteBatch.ContentFolder + '\\' + internedSortedSpriteBatch.Name;
                LinkedList<InternedSortedSpriteBatch> internedSortedSpriteBatches = null;
                if (!InternedSortedSpriteBatch.delayedDispose.TryGetValue(key, out internedSortedSpriteBatches)) {
                    internedSortedSpriteBatches = new LinkedList<InternedSortedSpriteBatch>();
                    InternedSortedSpriteBatch.delayedDispose.Add(key, internedSortedSpriteBatches);
                }
                internedSortedSpriteBatches.AddLast(internedSortedSpriteBatch);
                InternedSortedSpriteBatch.delayedCount++;
                // Trims the queue to the cap by disposing the oldest entries of each list in
                // dictionary order. With the default cap of 0, the count goes to 1 and the
                // instance is freed straight away, so nothing stays parked.
                while (InternedSortedSpriteBatch.delayedCount > InternedSortedSpriteBatch.MaxDelayedDisposals) {
                    foreach (KeyValuePair<string, LinkedList<InternedSortedSpriteBatch>> pair in InternedSortedSpriteBatch.delayedDispose) {
                        while (InternedSortedSpriteBatch.delayedCount > InternedSortedSpriteBatch.MaxDelayedDisposals && pair.Value.Count > 0) {
                            pair.Value.First.Value._InvokeBaseDispose(true);
                            pair.Value.RemoveFirst();
                            InternedSortedSpriteBatch.delayedCount--;
                        }
                        if (InternedSortedSpriteBatch.delayedCount <= InternedSortedSpriteBatch.MaxDelayedDisposals) { break; }
                    }
                }
            }
            /// <summary>
            /// Elapsed time builds up until it reaches 1/DisposalsPerSecond. At a rate of 4 that is
            /// 0.25 s, after which one parked instance (the first of the first non-empty list) is
            /// freed and the timer restarts. The while with its return acts as a single step.
            /// </summary>
            public override void Update(GameTime gameTime) {
                base.Update(gameTime);
                this.timeSinceLastDisposal += gameTime.ElapsedGameTime.TotalSeconds;
                if (InternedSortedSpriteBatch.delayedCount > 0 && InternedSortedSpriteBatch.DisposalsPerSecond > 0f &&
                    this.timeSinceLastDisposal >= 1f / InternedSortedSpriteBatch.DisposalsPerSecond) {
                    foreach (KeyValuePair<string, LinkedList<InternedSortedSpriteBatch>> pair in InternedSortedSpriteBatch.delayedDispose) {
                        while (pair.Value.Count > 0) {
                            pair.Value.First.Value._InvokeBaseDispose(true);
                            pair.Value.RemoveFirst();
                            InternedSortedSpriteBatch.delayedCount--;
                            this.timeSinceLastDisposal = 0;
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Parked instances per folder-and-name key, oldest first. The shown code never removes a
        /// key, so emptied lists stay in the dictionary.
        /// </summary>
        private static readonly Dictionary<string, LinkedList<InternedSortedSpriteBatch>> delayedDispose = new Dictionary<string, LinkedList<InternedSortedSpriteBatch>>();
        /// <summary>
        /// Total number of parked instances across all lists; it is kept in step with every AddLast
        /// and RemoveFirst.
        /// </summary>
        private static ulong delayedCount = 0;
        private static ulong _createdCount = 0;
        private static ulong _reusedCount = 0;
        private static ulong _disposedCount = 0;

        /// <summary>
        /// Statistics counters: CreatedCount and ReusedCount rise in CreateInstance, DisposedCount
        /// in _InvokeBaseDispose.
        /// </summary>
        public static ulong CreatedCount { get { return InternedSortedSpriteBatch._createdCount; } private set { InternedSortedSpriteBatch._createdCount = value; } }
        public static ulong ReusedCount { get { return InternedSortedSpriteBatch._reusedCount; } private set { InternedSortedSpriteBatch._reusedCount = value; } }
        public static ulong DisposedCount { get { return InternedSortedSpriteBatch._disposedCount; } private set { InternedSortedSpriteBatch._disposedCount = value; } }
        /// <summary>
        /// Cap on parked instances; the default of 0 means each parked instance is freed as soon as
        /// it is added.
        /// </summary>
        public static ulong MaxDelayedDisposals = 0;
        public static ulong DelayedCount { get { return InternedSortedSpriteBatch.delayedCount; } }
        /// <summary>
        /// At 0 the timed freeing in Update is off, so only the cap or reuse empties the queue. A
        /// negative or infinite value disables parking.
        /// </summary>
        public static float DisposalsPerSecond = 0;

        /// <summary>
        /// When non-null, the overridden members below act on this parent; when null, they use this
        /// object's own base behaviour.
        /// </summary>
        public InterningSortedSpriteBatch Parent;

        /// <summary>
        /// Reuses the oldest parked instance for the key if its Name and ContentFolder match,
        /// otherwise constructs a new one. Parent is assigned last: a parked instance has a null
        /// Parent, so the resets, including the SetAnimation call that clears the animation, reach
        /// the instance's own state rather than being forwarded.
        /// </summary>
        public static InternedSortedSpriteBatch CreateInstance(string name, string contentFolder, InterningSortedSpriteBatch parent) {
            InternedSortedSpriteBatch internedSortedSpriteBatch = null;
            LinkedList<InternedSortedSpriteBatch> linkedList = null;
            if (InternedSortedSpriteBatch.delayedDispose.TryGetValue(contentFolder + '\\' + name, out linkedList) &&
                linkedList.First != null && linkedList.First.Value.Name == name && linkedList.First.Value.ContentFolder == contentFolder) {
                InternedSortedSpriteBatch.ReusedCount++;
                internedSortedSpriteBatch = linkedList.First.Value;
                linkedList.RemoveFirst();
                InternedSortedSpriteBatch.delayedCount--;
                internedSortedSpriteBatch.AnimationSpeed = 1f;
                internedSortedSpriteBatch.Color = Color.White;
                internedSortedSpriteBatch.DrawOrder = 0;
                internedSortedSpriteBatch.Enabled = true;
                internedSortedSpriteBatch.Layer = 0;
                internedSortedSpriteBatch.Position = Vector2.Zero;
                internedSortedSpriteBatch.Rotation = 0.0f;
                internedSortedSpriteBatch.Scale = Vector2.One;
                internedSortedSpriteBatch.UpdateOrder = 0;
                // A freshly constructed SpriteBlendState supplies the default values, which are
                // copied field by field into the reused Blending.
                Sprite.SpriteBlendState spriteBlendState = new Sprite.SpriteBlendState();
                internedSortedSpriteBatch.Blending.BlendFactor = spriteBlendState.BlendFactor;
                internedSortedSpriteBatch.Blending.BlendFunction = spriteBlendState.BlendFunction;
                internedSortedSpriteBatch.Blending.ColorWriteChannels = spriteBlendState.ColorWriteChannels;
                internedSortedSpriteBatch.Blending.ColorWriteChannels1 = spriteBlendState.ColorWriteChannels1;
                internedSortedSpriteBatch.Blending.ColorWriteChannels2 = spriteBlendState.ColorWriteChannels2;
                internedSortedSpriteBatch.Blending.ColorWriteChannels3 = spriteBlendState.ColorWriteChannels3;
                internedSortedSpriteBatch.Blending.DestinationBlend = spriteBlendState.DestinationBlend;
                internedSortedSpriteBatch.Blending.MultiSampleMask = spriteBlendState.MultiSampleMask;
                internedSortedSpriteBatch.Blending.SourceBlend = spriteBlendState.SourceBlend;
                internedSortedSpriteBatch.Visible = true;
                internedSortedSpriteBatch.SetAnimation((string)null, 0.0f, 0.0f, 0.0f, false);
                internedSortedSpriteBatch.Parent = parent;
            }
            if (internedSortedSpriteBatch == null) {
                InternedSortedSpriteBatch.CreatedCount++;
                internedSortedSpriteBatch = new InternedSortedSpriteBatch(name, contentFolder, parent);
            }
            return internedSortedSpriteBatch;
        }

        /// <summary>
        /// The constructor is private, so instances come only from CreateInstance.
        /// </summary>
        private InternedSortedSpriteBatch(string name, string contentFolder, InterningSortedSpriteBatch parent) : base(name, contentFolder) { this.Parent = parent; }

        /// <summary>
        /// Same forwarding pattern as the members below: act on the parent when there is one,
        /// otherwise on the base implementation.
        /// </summary>
        public override float AnimationSpeed {
            get {
                if (this.Parent != null) { return this.Parent.AnimationSpeed; }
                return this._InvokeBaseAnimationSpeed;
            }
            set {
                if (this.Parent != null) { this.Parent.AnimationSpeed = value; return; }
                this._InvokeBaseAnimationSpeed = value;
            }
        }

        /// <summary>
        /// The _InvokeBase members give public access to this object's base implementation and
        /// bypass the Parent forwarding.
        /// </summary>
        public float _InvokeBaseAnimationSpeed { get { return base.AnimationSpeed; } set { base.AnimationSpeed = value; } }

        public override Vector2 Position {
            get {
                if (this.Parent != null) { return this.Parent.Position; }
                return this._InvokeBasePosition;
            }
            set {
                if (this.Parent != null) { this.Parent.Position = value; return; }
                this._InvokeBasePosition = value;
            }
        }

        public Vector2 _InvokeBasePosition { get { return base.Position; } set { base.Position = value; } }

        /// <summary>
        /// With a parent, disposal is handed to the parent; otherwise it goes to
        /// _InvokeBaseDispose, which pools or frees the instance.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (this.Parent != null) { this.Parent._InvokeDispose(disposing); return; }
            this._InvokeBaseDispose(disposing);
        }

        /// <summary>
        /// While Parent is set, the instance goes to the pool. Only with Parent null is it counted
        /// and actually disposed.
        /// </summary>
        public void _InvokeBaseDispose(bool disposing) {
            if (this.Parent != null) { InternedSortedSpriteBatch.DelayedDisposer.Add(this); return; }
            InternedSortedSpriteBatch.DisposedCount++;
            base.Dispose(disposing);
        }

        public override void Draw(GameTime gameTime) {
            if (this.Parent != null) { this.Parent.Draw(gameTime); return; }
            this._InvokeBaseDraw(gameTime);
        }

        public void _InvokeBaseDraw(GameTime gameTime) { base.Draw(gameTime); }

        protected override void OnVisibleChanged(object sender, EventArgs args) {
            if (this.Parent != null) { this.Parent._InvokeOnVisibleChanged(sender, args); return; }
            this._InvokeBaseOnVisibleChanged(sender, args);
        }

        public void _InvokeBaseOnVisibleChanged(object sender, EventArgs args) { base.OnVisibleChanged(sender, args); }

        protected override void OnDrawOrderChanged(object sender, EventArgs args) {
            if (this.Parent != null) { this.Parent._InvokeOnDrawOrderChanged(sender, args); return; }
            this._InvokeBaseOnDrawOrderChanged(sender, args);
        }

        public void _InvokeBaseOnDrawOrderChanged(object sender, EventArgs args) { base.OnDrawOrderChanged(sender, args); }

        public override bool SetAnimation(string name, float lengthInSeconds, float start, float end, bool loop) {
            if (this.Parent != null) { return this.Parent.SetAnimation(name, lengthInSeconds, start, end, loop); }
            return this._InvokeBaseSetAnimation(name, lengthInSeconds, start, end, loop);
        }

        public bool _InvokeBaseSetAnimation(string name, float lengthInSeconds, float start, float end, bool loop) { return base.SetAnimation(name, lengthInSeconds, start, end, loop); }

        /// <summary>
        /// Read-only, so only the getter forwards.
        /// </summary>
        protected override Vector2 SortPosition {
            get {
                if (this.Parent != null) { return this.Parent.SortPosition; }
                return this._InvokeBaseSortPosition;
            }
        }

        public Vector2 _InvokeBaseSortPosition { get { return base.SortPosition; } }

        /// <summary>
        /// Without a parent, reports its Name, or the base text if Name is empty; with a parent,
        /// reports the parent's type name.
        /// </summary>
        public override string ToString() {
            if (this.Parent == null) {
                return (string.IsNullOrEmpty(this.Name) ? base.ToString() : this.Name);
            }
            return this.Parent.GetType().Name;
        }

    }

    /// <summary>
    /// Door tile that never lets a character pass; when switched it becomes a DoorOpen at the same
    /// position and content folder.
    /// </summary>
    class DoorClosed : SwitchableItem {

        public DoorClosed(Microsoft.Xna.Framework.Vector2 currentPosition, string contentFolder) : base(currentPosition, contentFolder) { }

        private DoorClosed() : this(Microsoft.Xna.Framework.Vector2.Zero, null) { }

        public override bool IsPassable(Character character) {
            return false;
        }

        public override SwitchableItem SwitchedItem {
            get { return new DoorOpen(this.CurrentPosition, this.ContentFolder); }
        }

        /// <summary>
        /// Records whether the previous SimulationStep1 already saw the open-idle animation.
        /// </summary>
        private bool doorOpenLastSimulationStep = false;

        /// <summary>
        /// Trace: at the first step showing "DoorOpen_Idle", the flag is false, so the idle
        /// animation restarts at 1.1 and the flag is set. If the idle animation is still showing at
        /// the next step, the Name_DoEffect animation plays and the flag clears. Any other
        /// animation clears the flag.
        /// </summary>
        protected override void SimulationStep1(Microsoft.Xna.Framework.GameTime gameTime) {
            base.SimulationStep1(gameTime);
            if (this.Animation == "DoorOpen_Idle") {
                if (this.doorOpenLastSimulationStep) {
                    this.SetAnimation(this.Name + "_DoEffect", 1);
                    this.doorOpenLastSimulationStep = false;
                } else {
                    this.SetAnimation("DoorOpen_Idle", 1.1f);
                    this.doorOpenLastSimulationStep = true;
                }
            } else {
                this.doorOpenLastSimulationStep = false;
            }
        }

    }

    /// <summary>
    /// Switch whose switched form is a SwitchedSwitch at the same position, with SwitchedSwitchType
    /// giving that type.
    /// </summary>
    class Switch : CommonSwitch {

        public override GroupedItem SwitchedSwitch {
            get { return new SwitchedSwitch(this.CurrentPosition, this.ContentFolder); }
        }

        public override Type SwitchedSwitchType {
            get { return typeof(SwitchedSwitch); }
        }

        public Switch(Microsoft.Xna.Framework.Vector2 currentPosition, string contentFolder) : base(currentPosition, contentFolder) { }

        private Switch() : this(Microsoft.Xna.Framework.Vector2.Zero, null) { }

    }
}
