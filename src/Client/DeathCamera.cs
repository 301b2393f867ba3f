using UnityEngine;
using ValheimDiscordRelay.Core;

namespace ValheimDiscordRelay.Client
{
    /// <summary>
    /// Pulls the camera up for a look at the body when the local player dies, then hands
    /// it back to Valheim.
    /// </summary>
    /// <remarks>
    /// Each frame, after Valheim's own camera update has run, <see cref="Apply"/>
    /// overwrites the resulting transform while a sequence is active. What we apply is a
    /// pure function of the frozen start pose and the elapsed time, so nothing drifts.
    /// The shot itself is:
    /// 1) rise vertically from the view Valheim left us with at the death pose, easing
    /// in and out of the climb;
    /// 2) swing the gaze from the body toward the killer, capped to a share of the field
    /// of view, while blending in from the start view over the first 30% of the rise;
    /// 3) keep the final height until respawn, still aimed at the body.
    /// </remarks>
    internal static class DeathCamera
    {
        /// <summary>Share of the post-death time the climb takes.</summary>
        private const float TravelFraction = 0.85f;

        /// <summary>Share of the climb spent blending from the start view into the shot.</summary>
        private const float SettleFraction = 0.3f;

        /// <summary>Air kept between the camera and whatever it rises into.</summary>
        private const float ObstacleMargin = 0.6f;

        /// <summary>Sphere radius for the clearance probe.</summary>
        private const float ObstacleProbeRadius = 0.3f;

        /// <summary>Killers farther than this from the camera are not framed.</summary>
        private const float MaxKillerDistance = 60f;

        /// <summary>Largest share of the effective field of view the gaze may turn toward the killer.</summary>
        private const float MaxTurnOfFieldOfView = 0.4f;

        /// <summary>How long we wait for the player's dead flag before giving up.</summary>
        private const float DeadFlagTimeoutSeconds = 3f;

        /// <summary>Safety stop if neither the dead flag nor a respawn ever shows up.</summary>
        private const float MaxLifetimeSeconds = 120f;

        private static bool _active;

        /// <summary>Whether the startup snapshot has been taken for this sequence.</summary>
        private static bool _haveStart;

        private static Player _player;
        private static AttackerInfo _killer;
        private static float _beginTime;

        /// <summary>Seconds the whole shot takes.</summary>
        private static float _duration;

        /// <summary>Clearance-corrected rise distance in metres.</summary>
        private static float _rise;

        /// <summary>
        /// Where the camera stood when the shot began - the view Valheim left us with at the
        /// death pose, exactly where the climb starts.
        /// </summary>
        private static Vector3 _startPosition;

        /// <summary>The view at the start of the shot, for the settle blend.</summary>
        private static Quaternion _startRotation;

        /// <summary>Where the body was last seen, so a missing ragdoll never aims us at air.</summary>
        private static Vector3 _bodyPosition;
        private static bool _haveBody;

        private static Vector3 _killerPosition;
        private static bool _haveKiller;

        /// <summary>Used only to work out its narrowest angle of view from the FOV and aspect.</summary>
        private static Camera _camera;

        /// <summary>Only log the first failure per sequence, then fall back silently.</summary>
        private static bool _loggedFailure;

        internal static void Begin(AttackerInfo killer, float postDurationSeconds)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeathCamera.Begin", 2, $"DeathCamera.Begin(killer={killer}, postDurationSeconds={postDurationSeconds})");

            try
            {
                if (!ClientConfig.DeathCameraEnabled.Value)
                {
                    if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeathCamera.Begin:74", 2, $"DeathCamera.Begin: returns (line 74) - inputs (killer={killer}, postDurationSeconds={postDurationSeconds})");
                    return;
                }

                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeathCamera.Begin:78", 2, $"DeathCamera.Begin: returns (line 78) - inputs (killer={killer}, postDurationSeconds={postDurationSeconds})");
                    return;
                }

                _player = player;
                // With look-at disabled the killer is dropped entirely. Framing also needs a known
                // position, though a refresh can supply one later.
                _killer = ClientConfig.DeathCameraLookAtKiller.Value ? killer : null;
                _haveKiller = _killer != null && _killer.HasPosition;
                _killerPosition = _haveKiller ? _killer.Position : Vector3.zero;
                // Cleared so a body from an earlier sequence is never reused.
                _haveBody = false;
                // Forces the next dead frame to take a fresh start snapshot and clearance probe.
                _haveStart = false;
                // Unscaled time keeps the shot's length fixed when the time scale changes.
                _beginTime = Time.unscaledTime;

                // Finish the climb before the post-death period ends; never shorter than a second.
                _duration = postDurationSeconds * TravelFraction;
                // A 10 s post-death time gives 8.5 s. A 0.5 s one gives 0.425 s, raised to 1 s.
                if (_duration < 1f) _duration = 1f;

                // Clamp the configured height to 1 - 15 m.
                _rise = Mathf.Clamp(ClientConfig.DeathCameraHeight.Value, 1f, 15f);

                // Failure logging is per sequence.
                _loggedFailure = false;
                _active = true;

                RelayDiagnostics.Debug("[DeathCamera] Started. Rise=" + _rise.ToString() +
                    " m over " + _duration.ToString("0.0") + " s, killer=" +
                    (_killer == null ? "none" : "'" + _killer.Name + "'") + ".");
            }
            catch (System.Exception ex)
            {
                if (RuleLog.IsOn()) RuleLog.Verbose("DeathCamera.96: caught " + ex.GetType().FullName + ": " + ex.Message);
                // A failed start leaves the camera to Valheim.
                _active = false;
                RelayDiagnostics.Error("Could not start the death camera.", ex);
            }
        }

        /// <summary>Hands the camera back immediately.</summary>
        internal static void Stop()
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeathCamera.Stop", 2, $"DeathCamera.Stop: _active={_active}, _player={_player}");

            // Stop only deactivates and drops references. The per-sequence flags are reset by
            // Begin.
            _active = false;
            _player = null;
            _killer = null;
            _camera = null;
        }

        /// <summary>
        /// Overwrites the camera transform after Valheim's own update has run, while the
        /// local body remains dead.
        /// </summary>
        /// <remarks>
        /// The shot is a pure function of the frozen start pose and the elapsed time - never
        /// of where a previous frame left us - so nothing can compound.
        /// </remarks>
        internal static void Apply(GameCamera gameCamera)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeathCamera.Apply", 2, $"DeathCamera.Apply(gameCamera={gameCamera})");

            if (!_active)
            {
                if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeathCamera.Apply:119", 2, $"DeathCamera.Apply: returns (line 119) - inputs (gameCamera={gameCamera})");
                return;
            }

            try
            {
                float elapsed = Time.unscaledTime - _beginTime;
                Player player = Player.m_localPlayer;

                // Any of these ends the sequence. A local player object other than the one that
                // died also ends it.
                if (gameCamera == null || SessionLifecycle.IsTearingDown || elapsed > MaxLifetimeSeconds ||
                    player == null || player != _player || GameCamera.InFreeFly())
                {
                    Stop();
                    if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeathCamera.Apply:135", 2, $"DeathCamera.Apply: returns (line 135) - inputs (gameCamera={gameCamera})");
                    return;
                }

                // Not dead yet: leave the camera to Valheim and give up once the dead flag
                // is overdue.
                if (!player.IsDead())
                {
                    // Until the timeout the sequence stays armed and Valheim keeps the camera.
                    // Past 3 s without the dead flag it is dropped.
                    if (elapsed > DeadFlagTimeoutSeconds) Stop();
                    if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeathCamera.Apply:144", 2, $"DeathCamera.Apply: returns (line 144) - inputs (gameCamera={gameCamera})");
                    return;
                }

                Transform cam = gameCamera.transform;

                // Only on the FIRST apply after the dead flag:
                if (!_haveStart)
                {
                    _startPosition = cam.position;
                    _startRotation = cam.rotation;
                    // Clearance is measured once, from the frozen start pose, and shrinks the
                    // climb to the hit distance minus ObstacleMargin. A ceiling hit at 2.0 m
                    // leaves a 1.4 m rise, and a hit inside 0.6 m leaves 0, so the camera only
                    // turns in place.
                    _rise = ClearanceAbove(gameCamera, _startPosition, _rise);
                    // Cached for NarrowFieldOfView and cleared by Stop.
                    _camera = gameCamera.GetComponentInChildren<Camera>();
                    _haveStart = true;
                }

                // The rise's easing is shared by the climb and the yaw swing below.
                float riseProgress = SmoothStep(Mathf.Clamp01(elapsed / _duration));

                // Body and killer are re-read every frame, because either can move or vanish
                // during the shot.
                Vector3 bodyPos = ResolveBodyPosition(player);
                RefreshKillerPosition();

                // Climb straight up from the start position and look at the body.
                Vector3 target = _startPosition + Vector3.up * (_rise * riseProgress);
                Vector3 toBody = bodyPos - target;
                // 0.01 squared is 0.1 m. Returning here leaves this frame's vanilla transform in
                // place.
                if (toBody.sqrMagnitude < 0.01f) // too close to the body to aim: leave the vanilla pose alone
                {
                    if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeathCamera.Apply:168", 2, $"DeathCamera.Apply: returns (line 168) - inputs (gameCamera={gameCamera})");
                    return;
                }

                Vector3 viewDirection = toBody.normalized;

                // Yaw swing: along with the rise, pull the gaze toward the killer - no
                // further than a share of the field of view.
                if (_haveKiller)
                {
                    Vector3 toKiller = _killerPosition - target;
                    float killerSq = toKiller.sqrMagnitude;
                    // Range is checked from this frame's camera position, so a killer can move in
                    // or out of framing as the camera climbs. Below 0.1 m (0.01 squared) there is
                    // no usable direction.
                    if (killerSq > 0.01f && killerSq <= MaxKillerDistance * MaxKillerDistance)
                    {
                        Vector3 killerDirection = toKiller.normalized;
                        float maxTurn = MaxTurnOfFieldOfView * NarrowFieldOfView();
                        // The turn is the smaller of the real angle to the killer and the FOV
                        // share.
                        float cap = Mathf.Min(Vector3.Angle(viewDirection, killerDirection), maxTurn);
                        // The step is cap times the eased rise, so the swing grows with the climb
                        // and reaches the full cap only at the top. With a 60° narrow FOV, maxTurn
                        // is 24°, and a killer 50° off gets 12° at rise 0.5. A magnitude delta of
                        // 0 keeps the vector unit length.
                        viewDirection = Vector3.RotateTowards(
                            viewDirection, killerDirection, cap * Mathf.Deg2Rad * riseProgress, 0f);
                    }
                }

                // Vector3.up as the up hint keeps the horizon level with no roll.
                Quaternion atEyeLevel = Quaternion.LookRotation(viewDirection, Vector3.up);

                // Both eases count from Begin, not from the first dead frame, so a late dead flag
                // starts the shot part-way in. With a 4 s post-death time, the duration is 3.4 s
                // and the settle ends at about 1.02 s.
                float settle = SmoothStep(Mathf.Clamp01(elapsed / (_duration * SettleFraction)));
                cam.position = target;
                // Slerp always starts from the frozen start rotation, never the previous frame's,
                // so per-frame results cannot compound.
                cam.rotation = Quaternion.Slerp(_startRotation, atEyeLevel, settle);
            }
            catch (System.Exception ex)
            {
                if (RuleLog.IsOn()) RuleLog.Verbose("DeathCamera.196: caught " + ex.GetType().FullName + ": " + ex.Message);
                // Only the first failure per sequence is reported. Every failure hands the camera
                // back.
                if (!_loggedFailure)
                {
                    _loggedFailure = true;
                    RelayDiagnostics.Error("Death camera failed; handing the camera back to Valheim.", ex);
                }
                Stop();
            }
        }

        /// <summary>
        /// Climb height so the camera stops short of the nearest obstacle above it
        /// instead of rising through it.
        /// </summary>
        private static float ClearanceAbove(GameCamera gameCamera, Vector3 origin, float desired)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeathCamera.ClearanceAbove", 2, $"DeathCamera.ClearanceAbove(gameCamera={gameCamera}, origin={origin}, desired={desired})");

            RaycastHit hit;
            // The probe reaches desired + ObstacleMargin, so an obstacle just above the full climb
            // still costs the margin. A 5 m rise probes 5.6 m.
            if (Physics.SphereCast(origin, ObstacleProbeRadius, Vector3.up, out hit,
                desired + ObstacleMargin, gameCamera.m_blockCameraMask, QueryTriggerInteraction.Ignore))
            {
                // Max with 0 keeps a hit closer than the margin from turning the climb into a
                // descent.
                float clamped = Mathf.Max(0f, hit.distance - ObstacleMargin);
                if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeathCamera.ClearanceAbove:219", 2, $"DeathCamera.ClearanceAbove: returns {clamped} (line 219)");
                return clamped;
            }
            float @return = desired;
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeathCamera.ClearanceAbove:222", 2, $"DeathCamera.ClearanceAbove: returns {@return} (line 222)");
            return @return;
        }

        /// <summary>
        /// The player's body: the live ragdoll while it exists, the last value seen for one
        /// after - the ragdoll can be torn down before the shot has finished - and
        /// the dead player's own center if no ragdoll was ever seen.
        /// </summary>
        private static Vector3 ResolveBodyPosition(Player player)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeathCamera.ResolveBodyPosition", 2, $"DeathCamera.ResolveBodyPosition(player={player})");

            Ragdoll ragdoll = player.GetRagdoll();
            if (ragdoll != null)
            {
                // Refreshed every frame while the ragdoll exists, and kept after it is gone.
                _bodyPosition = ragdoll.GetAverageBodyPosition();
                _haveBody = true;
            }
            else if (!_haveBody)
            {
                // _haveBody stays false here, so a ragdoll that appears later still takes over.
                _bodyPosition = player.GetCenterPoint();
            }
            Vector3 @return = _bodyPosition;
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeathCamera.ResolveBodyPosition:243", 2, $"DeathCamera.ResolveBodyPosition: returns {@return} (line 243)");
            return @return;
        }

        /// <summary>
        /// Keeps the killer's position fresh. The attacker can be gone
        /// while the shot is still playing, at which point the last good position stands.
        /// </summary>
        private static void RefreshKillerPosition()
        {
            // Every early return keeps the last good killer position.
            if (_killer == null || ZNetScene.instance == null)
            {
                if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeathCamera.RefreshKillerPosition:254", 2, $"DeathCamera.RefreshKillerPosition: returns (line 254) - when _killer == null || ZNetScene.instance == null: _killer={_killer}, ZNetScene.instance={ZNetScene.instance}");
                return;
            }

            GameObject instance = ZNetScene.instance.FindInstance(_killer.AttackerId);
            if (instance == null)
            {
                if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeathCamera.RefreshKillerPosition:258", 2, $"DeathCamera.RefreshKillerPosition: returns (line 258) - when instance == null: instance={instance}");
                return;
            }

            Character character = instance.GetComponent<Character>();
            if (character == null)
            {
                if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeathCamera.RefreshKillerPosition:262", 2, $"DeathCamera.RefreshKillerPosition: returns (line 262) - when character == null: character={character}");
                return;
            }

            _killerPosition = character.GetCenterPoint();
            // This can enable framing for a killer that had no position at Begin.
            _haveKiller = true;
        }

        /// <summary>
        /// The camera's narrowest angle of view, in degrees: the smaller of the vertical
        /// field of view and the horizontal one derived from the aspect ratio; falls back
        /// to a flat 60 if no camera can be found.
        /// </summary>
        private static float NarrowFieldOfView()
        {
            Camera reference = _camera != null ? _camera : Camera.main;
            if (reference == null)
            {
                if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeathCamera.NarrowFieldOfView:274", 2, $"DeathCamera.NarrowFieldOfView: returns 60f (line 274) - when camera == null: camera={reference}");
                return 60f;
            }

            float vertical = reference.fieldOfView;
            // horizontal = 2·atan(tan(v/2)·aspect). With v = 60° and aspect 16/9 this is about
            // 91.5°, so 60° is the narrow one. With aspect 0.5 it is about 32.2°.
            float horizontal = Mathf.Atan(
                Mathf.Tan(vertical * 0.5f * Mathf.Deg2Rad) * reference.aspect) * 2f * Mathf.Rad2Deg;
            float @return = Mathf.Min(vertical, horizontal);
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeathCamera.NarrowFieldOfView:278", 2, $"DeathCamera.NarrowFieldOfView: returns {@return} (line 278)");
            return @return;
        }

        private static float SmoothStep(float t)
        {
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeathCamera.SmoothStep", 2, $"DeathCamera.SmoothStep(t={t})");

            // 3t² − 2t³ has zero slope at both ends. 0.25 gives 0.156 and 0.5 gives 0.5. Callers
            // clamp t to 0 - 1 first.
            float @return = t * t * (3f - 2f * t);
            if (RuleLog.IsOn()) KydlCore.Common.ModLog.Every("DeathCamera.SmoothStep:284", 2, $"DeathCamera.SmoothStep: returns {@return} (line 284)");
            return @return;
        }
    }
}
