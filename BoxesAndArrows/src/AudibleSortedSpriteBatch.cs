/*
 * Plays a sound tied to a sprite's current animation, picked at random from matching .wav files,
 * and fades it out when the key changes, the sprite hides or it is disposed. Live sounds sit in
 * one static list, each paired with its file path and a one-slot flag telling whether it follows
 * game time, so the nested Sounds class can pause them or set their volume all at once. A DrawEnds
 * handler added by the static constructor clears the per-frame record of started files and lowers
 * the volume of fading sounds until they stop. The key is rechecked on construction, on animation
 * change, when the sprite is shown and after every draw.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Audio;

namespace Game
{
  public class AudibleSortedSpriteBatch : AttachedDecorativeTilesAnchoringSortedSpriteBatch
  {
    private string attachedSoundKey;
    /// <summary>
    /// This node in currentSounds is kept so removal needs no search. It is null while the sprite
    /// has no sound.
    /// </summary>
    private LinkedListNode<KeyValuePair<SoundEffectInstance, KeyValuePair<string, bool[]>>> attachedSound;

    /// <summary>
    /// The flag lives in a bool[] so it can be changed in place, because KeyValuePair is immutable.
    /// </summary>
    private static readonly System.Collections.Generic.LinkedList<KeyValuePair<SoundEffectInstance, KeyValuePair<string, bool[]>>> currentSounds = new System.Collections.Generic.LinkedList<KeyValuePair<SoundEffectInstance, KeyValuePair<string, bool[]>>>();
    private static readonly List<SoundEffectInstance> fadingSounds = new List<SoundEffectInstance>();
    /// <summary>
    /// Lists files started during this frame, so several sprites cannot start the same file twice
    /// in one frame.
    /// </summary>
    private static readonly List<string> startedThisFrame = new List<string>();
    private static readonly Random Random = new Random();

    public static class Sounds
    {
      private static bool _pause = false;
      public static bool Pause
      {
        get { return _pause; }
        set
        {
          if (_pause != value)
          {
            _pause = value;

            // Only sounds flagged as following game time are touched, and only when their paused
            // state differs from the new setting.
            foreach (KeyValuePair<SoundEffectInstance, KeyValuePair<string, bool[]>> i in currentSounds)
              if (i.Value.Value[0] && ((i.Key.State == SoundState.Paused) != Pause))
                (Pause ? (Action)i.Key.Pause : i.Key.Resume)();
          }
        }
      }

      private static float _volume = 1;
      public static float Volume
      {
        get { return _volume; }
        set
        {
          if (_volume != value)
          {
            _volume = value;

            // Fading sounds are not in this list, so they keep fading from their own volume.
            foreach (KeyValuePair<SoundEffectInstance, KeyValuePair<string, bool[]>> i in currentSounds)
              i.Key.Volume = Volume;
          }
        }
      }
    }

    private readonly bool CreateAttachedSound = true;
    private bool firstDraw = true;
    static AudibleSortedSpriteBatch()
    {
      // Game.Instance must exist before this class is first used.
      global::Game.Game.Instance.DrawEnds += gameTime =>
      {
        startedThisFrame.Clear();

        for (int i = 0; i < fadingSounds.Count; i++)
        {
          // Volume drops by 4 per second. From 1 it reaches 0 in a quarter second, which is about
          // 15 frames at 60 frames per second.
          fadingSounds[i].Volume = Math.Max(0, fadingSounds[i].Volume - 4 * (float)gameTime.ElapsedGameTime.TotalSeconds);
          if (fadingSounds[i].Volume == 0)
          {
            fadingSounds[i].Stop();
            fadingSounds[i].Dispose();
            // The i-- stops the loop from skipping the entry that moves into this slot.
            fadingSounds.RemoveAt(i--);
          }
        }
      };
    }


    public AudibleSortedSpriteBatch(string name, string contentFolder, bool createAttachedSound) : base(name, contentFolder, createAttachedSound)
    {
      CreateAttachedSound = createAttachedSound;
      CheckCreateAttachedSound();
    }

    public override void Dispose()
    {
      DisposeAttachedSound();

      base.Dispose();
    }

    protected override void OnVisibleChanged(object sender, EventArgs args)
    {
      base.OnVisibleChanged(sender, args);

      if (Visible)
      {
        attachedSoundKey = null; // hidden, it had no sound: the one of its animation starts now
        CheckCreateAttachedSound();
      }
      else
        DisposeAttachedSound();
    }

    public override bool SetAnimation(string name, float lengthInSeconds, float start, float end, bool loop)
    {
      var result = base.SetAnimation(name, lengthInSeconds, start, end, loop);

      CheckCreateAttachedSound();

      return result;
    }

    public override void Draw(Microsoft.Xna.Framework.GameTime gameTime)
    {
      base.Draw(gameTime);

      // The flag is recomputed once, on the first draw. A sprite that is not a Particle starts
      // with true and becomes false here, while a Particle with no system stays true.
      if (firstDraw)
      {
        firstDraw = false;

        bool usesGameTime = this is Particle && (((Particle)this).ParticleSystem == null || ((Particle)this).ParticleSystem.UsesGameTime);

        if (attachedSound != null)
        {
          if (attachedSound.Value.Value.Value[0] != usesGameTime)
          {
            attachedSound.Value.Value.Value[0] = usesGameTime;
            // A sound that no longer follows game time must not stay held by the global pause, so
            // it is resumed.
            if (!usesGameTime)
              if (attachedSound.Value.Key.State == SoundState.Paused)
                attachedSound.Value.Key.Resume();
          }
        }
      }

      CheckCreateAttachedSound();
    }

    private void CheckCreateAttachedSound()
    {
      if (CreateAttachedSound)
      {
        string anim = Animation;
        if (string.IsNullOrEmpty(anim))
          anim = Name;

        if (global::Game.Game.EndsWith(anim, "_Idle"))
          anim = anim.Substring(0, anim.Length - "_Idle".Length);

        // Nothing happens while the key is unchanged, so each key starts one sound until the
        // sprite is hidden and shown again.
        if (attachedSoundKey != anim)
        {
          DisposeAttachedSound();
          attachedSoundKey = anim;

          if (Visible && attachedSound == null)
          {
            Microsoft.Xna.Framework.Audio.SoundEffect effect = null;
            // The sprite's own folder is searched first, then the shared default folder.
            foreach (string contentFolder in new string[] { ContentFolder, SortedSpriteBatch.DefaultContentFolder })
            {
              var files = new List<KeyValuePair<string, bool>>();
              foreach (var i in global::Game.Game.Instance.GetFiles(contentFolder + attachedSoundKey, "wav"))
              {
                string t = i.Substring(0, i.Length - ".wav".Length);
                // The _looped test ignores case, and a file that matches it is played on loop.
                bool isLooped = global::Game.Game.EndsWith(t.ToLower(), "_looped");
                if (isLooped)
                  t = t.Substring(0, t.Length - "_Looped".Length);

                string postFix;
                int animationNumber, sliceIndex, orderInSlice, frameNumber, endFrameNumber;
                // A file is kept only if Parse leaves exactly folder plus key with no postfix,
                // animation, slice, order or end frame. The rebuilt name must then equal the file,
                // with an optional frame number: with frame 2 and looping, that is folder + key +
                // _2 + _Looped.
                if (SortedSpriteBatch.Parse(ref t, out postFix, out animationNumber, out sliceIndex, out orderInSlice, out frameNumber, out endFrameNumber))
                  if ((contentFolder + attachedSoundKey).ToLower() == t.ToLower() && postFix == "" && animationNumber == -1 && sliceIndex == -1 && orderInSlice == -1 && endFrameNumber == -1)
                    if (i.Substring(0, i.Length - ".wav".Length).ToLower() == (contentFolder + attachedSoundKey + (frameNumber != -1 ? "_" + frameNumber : "") + (isLooped ? "_Looped" : "")).ToLower())
                      files.Add(new KeyValuePair<string, bool>(i, isLooped));
              }

              while (files.Count > 0)
              {
                // If the picked file fails to load, it is removed and another is tried.
                int index = Random.Next(files.Count);
                effect = global::Game.Game.Instance.ContentLoad<SoundEffect>(files[index].Key);

                if (effect != null)
                {
                  // If another sprite already started this file this frame, nothing plays, but the
                  // search still ends.
                  if (!startedThisFrame.Contains(files[index].Key))
                  {
                    startedThisFrame.Add(files[index].Key);

                    // The flag starts as the Particle system's UsesGameTime, or as true for
                    // anything else.
                    this.attachedSound = currentSounds.AddLast(new KeyValuePair<SoundEffectInstance, KeyValuePair<string, bool[]>>(effect.CreateInstance(), new KeyValuePair<string, bool[]>(files[index].Key, new bool[] { (this is Particle && ((Particle)this).ParticleSystem != null) ? ((Particle)this).ParticleSystem.UsesGameTime : true })));
                    attachedSound.Value.Key.Volume = Sounds.Volume;
                    attachedSound.Value.Key.IsLooped = files[index].Value;
                    attachedSound.Value.Key.Play();

                    if (Sounds.Pause && attachedSound.Value.Value.Value[0])
                      attachedSound.Value.Key.Pause();
                  }

                  files.Clear();
                }
                else
                  files.RemoveAt(index);
              }

              // The search stops after a load, or when the sprite's own folder is already the
              // default or empty. Otherwise it goes on to the default folder.
              if (effect != null || ContentFolder == SortedSpriteBatch.DefaultContentFolder || string.IsNullOrEmpty(ContentFolder))
                break;
            }
          }
        }
      }
    }

    private void DisposeAttachedSound()
    {
      if (attachedSound != null)
      {
        // The instance is handed to the fade list instead of being stopped.
        fadingSounds.Add(attachedSound.Value.Key);

        // Once removed, the sound is no longer reached by Sounds.Pause or Sounds.Volume.
        currentSounds.Remove(attachedSound);

        // Removing the path lets the same file start again in this frame.
        startedThisFrame.Remove(attachedSound.Value.Value.Key);

        attachedSound = null;
      }
    }
  }
}
