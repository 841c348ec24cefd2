/*
 * Makes a spawned drone attack a chosen player after an optional reboot delay. Initialize disables
 * the master's AI and clears its target. It also stuns the body, turns off its skills, releases
 * its inputs and applies Nullified for the stun duration. Update runs only on the server: it
 * re-enforces the disabled state each frame until the stun time runs out, then ActivateCombatAI
 * re-enables the AI and points it at the target player. After that, an optional lifetime countdown
 * ends in SelfDestruct. If Update runs while no master is set, the component removes itself.
 */
using RoR2;
using RoR2.CharacterAI;
using RoR2.UI;
using RoR2.Hologram;
using UnityEngine;
using UnityEngine.Networking;
using BepInEx;

namespace ItemRoulette.Core
{
    /// <summary>
    /// Per-instance MonoBehaviour attached to each hostile drone.
    /// Starts in a stunned state (AI disabled, skills disabled, with Nullified buff),
    /// counts down, and then activates combat AI, targeting the given player.
    /// </summary>
    public class HostileDroneController : MonoBehaviour
    {
        private CharacterMaster _master;
        /// <summary>
        /// The body may not exist yet when Initialize runs, so it is fetched again in Update until
        /// it appears.
        /// </summary>
        private CharacterBody _body;
        private CharacterMaster _targetPlayerMaster;

        /// <summary>
        /// Seconds of stun left, reduced by frame time in Update.
        /// </summary>
        private float _stunRemaining = 0f;
        private bool _isStunned = false;

        /// <summary>
        /// The lifetime countdown starts only after the stun ends, so a drone's total time is
        /// roughly the stun plus the lifetime.
        /// </summary>
        private bool _hasLifetime = false;
        private float _lifetimeRemaining;

        public void Initialize(CharacterMaster droneMaster, CharacterMaster targetPlayer, float stunDuration, bool hasLifetime, float lifetimeDuration)
        {
            _master = droneMaster;
            _targetPlayerMaster = targetPlayer;
            // A negative or zero stun duration means the drone is never stunned and activates
            // inside Initialize.
            _stunRemaining = Mathf.Max(0f, stunDuration);
            _isStunned = _stunRemaining > 0f;

            _hasLifetime = hasLifetime;
            // Clamped to at least one second even when hasLifetime is false; for example, 0.2
            // becomes 1.
            _lifetimeRemaining = Mathf.Max(1f, lifetimeDuration);

            // Clearing both the target object and the hurt box stops disabled AI from keeping a
            // stale enemy.
            if (_isStunned && _master != null)
            {
                // Peacefully disable AI
                foreach (var ai in _master.GetComponents<BaseAI>())
                {
                    if (ai != null)
                    {
                        ai.enabled = false;
                        if (ai.currentEnemy != null)
                        {
                            ai.currentEnemy.gameObject = null;
                            ai.currentEnemy.bestHurtBox = null;
                        }
                    }
                }
            }

            // Does nothing when the body has not spawned yet, in which case Update applies the
            // changes once the body exists.
            ApplyBodyModifications();

            if (!_isStunned)
            {
                ActivateCombatAI();
            }
        }

        /// <summary>
        /// Applies the stun, the disabled skills, the released inputs, the Nullified buff and a
        /// rebooting subtitle while stunned. Otherwise it only sets the plain hostile subtitle.
        /// When called late from Update, it uses the stun time still remaining rather than the
        /// original duration.
        /// </summary>
        private void ApplyBodyModifications()
        {
            if (_master == null) return;
            _body = _master.GetBody();
            if (_body == null) return;

            if (_isStunned && _stunRemaining > 0f)
            {
                // Forces the body to accept a stun and sets it for exactly the remaining stun
                // time, matching the buff duration below.
                var stunner = _body.GetComponent<SetStateOnHurt>();
                if (stunner != null)
                {
                    stunner.canBeStunned = true;
                    stunner.SetStun(_stunRemaining);
                }

                // Disable skills
                SetSkillsEnabled(false);

                // Suppress inputs so it doesn't automatically try to cast skills if stunner hasn't locked it
                SuppressInput();

                if (RoR2.RoR2Content.Buffs.Nullified != null)
                {
                    _body.AddTimedBuff(RoR2.RoR2Content.Buffs.Nullified, _stunRemaining);
                }

                _body.subtitleNameToken = Localization.Get("Враждебный дрон (Перезагрузка...)", "Hostile Drone (Rebooting...)");
            }
            else
            {
                _body.subtitleNameToken = Localization.Get("Враждебный дрон", "Hostile Drone");
            }
        }

        /// <summary>
        /// Each skill slot is null-checked, so bodies with fewer than four skills are handled.
        /// </summary>
        private void SetSkillsEnabled(bool enabled)
        {
            if (_body == null || _body.skillLocator == null) return;

            var locator = _body.skillLocator;
            if (locator.primary != null) locator.primary.enabled = enabled;
            if (locator.secondary != null) locator.secondary.enabled = enabled;
            if (locator.utility != null) locator.utility.enabled = enabled;
            if (locator.special != null) locator.special.enabled = enabled;
        }

        /// <summary>
        /// Pushes a released state onto all four skill buttons and zeroes movement, so the body
        /// holds still with no skill input.
        /// </summary>
        private void SuppressInput()
        {
            if (_body == null || _body.inputBank == null) return;
            var ib = _body.inputBank;
            ib.skill1.PushState(false);
            ib.skill2.PushState(false);
            ib.skill3.PushState(false);
            ib.skill4.PushState(false);
            ib.moveVector = Vector3.zero;
        }

        private void Update()
        {
            // Only the server drives AI and the countdown; on clients the component does nothing.
            if (!NetworkServer.active) return;

            // Once the master is gone, there is nothing left to control, so the component removes
            // itself.
            if (_master == null)
            {
                Destroy(this);
                return;
            }

            if (_body == null)
            {
                // Picks up a body that spawned after Initialize and applies the stun setup to it.
                _body = _master.GetBody();
                if (_body != null)
                {
                    ApplyBodyModifications();
                }
            }

            if (_isStunned)
            {
                // Keep enforcing disable AI every frame while stunned
                if (_master != null)
                {
                    foreach (var ai in _master.GetComponents<BaseAI>())
                    {
                        if (ai != null)
                        {
                            ai.enabled = false;
                            if (ai.currentEnemy != null)
                            {
                                ai.currentEnemy.gameObject = null;
                                ai.currentEnemy.bestHurtBox = null;
                            }
                        }
                    }
                }

                SetSkillsEnabled(false);
                SuppressInput();

                // Example: a 3-second stun at 60 frames per second ends after about 180 frames.
                // Activation happens on the frame the counter crosses zero, and the lifetime
                // countdown starts on the next frame.
                _stunRemaining -= Time.deltaTime;
                if (_stunRemaining <= 0f)
                {
                    _isStunned = false;
                    ActivateCombatAI();
                }
            }
            else
            {
                if (_hasLifetime)
                {
                    // Counts down only after the stun has ended, and only when a lifetime was
                    // requested.
                    _lifetimeRemaining -= Time.deltaTime;
                    if (_lifetimeRemaining <= 0f)
                    {
                        SelfDestruct();
                    }
                }
            }
        }

        private void ActivateCombatAI()
        {
            // Re-enables the skills turned off during the stun.
            SetSkillsEnabled(true);

            if (_master != null)
            {
                var ais = _master.GetComponents<BaseAI>();
                // Null when no target player was given or that player has no body. In that case
                // the AI is enabled but keeps whatever target it finds itself.
                var targetPlayerBody = _targetPlayerMaster?.GetBody();

                foreach (var ai in ais)
                {
                    if (ai != null)
                    {
                        // Clear leader to prevent breaking out of enemy targeting
                        if (ai.leader != null)
                        {
                            ai.leader.gameObject = null;
                        }

                        ai.enabled = true;
                        ai.prioritizePlayers = true;
                        // Players are preferred as targets, and the enemy attention is set to 60.
                        ai.enemyAttention = 60f;

                        // The target is overwritten only when the AI already has a currentEnemy
                        // object to write into.
                        if (targetPlayerBody != null && ai.currentEnemy != null)
                        {
                            ai.currentEnemy.gameObject = targetPlayerBody.gameObject;
                            ai.currentEnemy.bestHurtBox = targetPlayerBody.mainHurtBox;
                        }
                    }
                }
            }

            if (_body != null)
            {
                // Replaces the rebooting subtitle with the plain hostile label.
                _body.subtitleNameToken = Localization.Get("Враждебный дрон", "Hostile Drone");

                // Play distinct angry alert beep/visual
                RoR2.Util.PlaySound("Play_drone_alert", _body.gameObject);
            }
        }

        /// <summary>
        /// Kills the drone and removes this component.
        /// </summary>
        private void SelfDestruct()
        {
            try
            {
                // Prefers killing a living body. Otherwise it falls back to TrueKill on a master
                // that still reports a body.
                if (_body != null && _body.healthComponent != null && _body.healthComponent.alive)
                {
                    _body.healthComponent.Suicide();
                }
                else if (_master != null && _master.hasBody)
                {
                    _master.TrueKill();
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"[ItemRoulette] Exception during hostile drone self-destruction: {ex}");
            }
            finally
            {
                // Runs even after an exception or when neither kill branch applies, so the
                // countdown never fires twice.
                Destroy(this);
            }
        }
    }
}
