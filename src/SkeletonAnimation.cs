/*
 * Drives a soldier rig procedurally each LateUpdate from a small state machine (idle, walk,
 * attack, dead) that external calls switch between. The walk phase advances with the horizontal
 * distance the object moved since the last frame, scaled by stride length, and blend weights ease
 * idle and walking in and out. ApplyLivingPose rotates the torso, head and arms, places each foot
 * on a stance-and-swing cycle, lowers the hips just enough for the legs to reach, and solves each
 * leg with two-bone IK in model-root space. Once PlayDeath is called, the rig eases into a fixed
 * lying pose and no other call can leave that state.
 */
using UnityEngine;

namespace TheLastFort {

    /// <summary>Процедурная походка, атака и падение рига солдата.</summary>
    [UnityEngine.DefaultExecutionOrder(100)]
    [UnityEngine.DisallowMultipleComponent]
    public sealed class SkeletonAnimation : UnityEngine.MonoBehaviour {

        /// <summary>
        /// All seventeen references must be assigned; Awake disables the component if any one of
        /// them is missing.
        /// </summary>
        [UnityEngine.Header("Rig")]
        [UnityEngine.SerializeField] UnityEngine.Transform modelRoot, hips, spine, chest, head;
        [UnityEngine.SerializeField] UnityEngine.Transform leftArm, leftForearm, leftHand;
        [UnityEngine.SerializeField] UnityEngine.Transform rightArm, rightForearm, rightHand;
        [UnityEngine.SerializeField] UnityEngine.Transform leftThigh, leftShin, leftFoot;
        [UnityEngine.SerializeField] UnityEngine.Transform rightThigh, rightShin, rightFoot;

        /// <summary>
        /// Profile supplied through Configure; every tuning property below reads it on each access,
        /// so none of them can be used before it is set.
        /// </summary>
        ActorAnimationSettings settings;
        /// <summary>
        /// When true, ApplyLivingPose uses the ranged rest arm angle and replaces the melee swing
        /// with a fixed held pose.
        /// </summary>
        bool rangedAttack;
        /// <summary>
        /// Dead is terminal: only PlayDeath enters it, and every setter, as well as the
        /// walk-to-idle check in LateUpdate, leaves it unchanged.
        /// </summary>
        enum Motion { Idle, Walk, Attack, Dead }

        float strideLength => settings.strideLength;
        float stanceFraction => settings.stanceFraction;
        float footLift => settings.footLift;
        float hipDrop => settings.hipDrop;
        float hipBob => settings.hipBob;
        float armSwing => settings.armSwing;
        float swordArmSwing => settings.swordArmSwing;
        float blendSpeed => settings.blendSpeed;
        bool animateIdle => settings.animateIdle;
        float idleCycleDuration => settings.idleCycleDuration;
        float idleBreathingHeight => settings.idleBreathingHeight;
        float idleBodySway => settings.idleBodySway;
        float idleArmSway => settings.idleArmSway;
        float idleHeadTurn => settings.idleHeadTurn;
        bool desynchronizeIdle => settings.desynchronizeIdle;
        float impactArmPitch => settings.impactArmPitch;
        float impactWristYaw => settings.impactWristYaw;
        float fallDuration => settings.fallDuration;
        float deathDuration => settings.deathDuration;
        float fallenHipHeight => settings.fallenHipHeight;

        Motion motion;
        /// <summary>
        /// phase and idlePhase are cycle positions kept in [0,1); walkingWeight and idleWeight are
        /// eased blend weights between 0 and 1.
        /// </summary>
        float phase, walkingWeight, idleWeight, idlePhase;
        /// <summary>
        /// Attack timing comes only from SetAttack, and this class never advances elapsedAttack
        /// itself, so the swing progresses only when a caller passes a new elapsed value; deathTime
        /// is accumulated by ApplyDeath.
        /// </summary>
        float elapsedAttack, windup, attackDuration, deathTime;
        /// <summary>
        /// Frame on which ApplyAttackImpact has already posed the rig; it stays -1 until the first
        /// impact so it cannot match Time.frameCount.
        /// </summary>
        int impactFrame = -1;
        /// <summary>
        /// World position at the previous LateUpdate, used to measure how far the soldier moved
        /// horizontally.
        /// </summary>
        UnityEngine.Vector3 previousPosition;
        /// <summary>
        /// Rest values captured in Awake: hipsRest is in the hips' parent space, and the foot rests
        /// are in modelRoot space, the same space the leg solver uses.
        /// </summary>
        UnityEngine.Vector3 hipsRest, leftFootRest, rightFootRest;
        /// <summary>
        /// Each rest bone vector is the child's local position (shin under thigh, foot under shin);
        /// the lengths stay fixed, so the IK never stretches a bone.
        /// </summary>
        UnityEngine.Vector3 leftUpperDirection, leftLowerDirection;
        UnityEngine.Vector3 rightUpperDirection, rightLowerDirection;
        float leftUpperLength, leftLowerLength, rightUpperLength, rightLowerLength;

        /// <summary>Передает профиль анимации бойцу, созданному в рантайме.</summary>
        public void Configure (ActorAnimationSettings value, bool ranged) {
            // Awake keeps the component enabled only if a valid profile has already been set here
            // by the time it runs.
            settings = value;
            rangedAttack = ranged;
        }
        /// <summary>Срок публикации события смерти и исчезновения тела.</summary>
        public float DeathDuration => UnityEngine.Mathf.Max (fallDuration, deathDuration);

        void Awake () {
            // A missing or invalid profile is reported first, then missing bones; either case
            // leaves the component disabled, so LateUpdate never runs.
            if (settings == null || !settings.IsValid) {
                UnityEngine.Debug.LogError ("Анимации нужен корректный профиль бойца на том же объекте.", this);
                enabled = false;
                return;
            }
            if (modelRoot == null || hips == null || spine == null || chest == null || head == null ||
                leftArm == null || leftForearm == null || leftHand == null || rightArm == null ||
                rightForearm == null || rightHand == null || leftThigh == null || leftShin == null ||
                leftFoot == null || rightThigh == null || rightShin == null || rightFoot == null) {
                UnityEngine.Debug.LogError ("Скелету нужны все кости рига и корень модели.", this);
                enabled = false;
                return;
            }

            // Rest data comes from the pose the rig has at Awake, and all later targets are
            // offsets from it.
            hipsRest = hips.localPosition;
            leftFootRest = modelRoot.InverseTransformPoint (leftFoot.position);
            rightFootRest = modelRoot.InverseTransformPoint (rightFoot.position);
            leftUpperDirection = leftShin.localPosition;
            leftLowerDirection = leftFoot.localPosition;
            rightUpperDirection = rightShin.localPosition;
            rightLowerDirection = rightFoot.localPosition;
            leftUpperLength = leftUpperDirection.magnitude;
            leftLowerLength = leftLowerDirection.magnitude;
            rightUpperLength = rightUpperDirection.magnitude;
            rightLowerLength = rightLowerDirection.magnitude;
            // With desynchronizeIdle set, the instance ID is folded into a start phase in [0,1) so
            // that soldiers do not breathe in unison; Repeat also wraps negative IDs, for example
            // -2 gives -1.236068, which wraps to 0.763932.
            idlePhase = desynchronizeIdle ? UnityEngine.Mathf.Repeat (GetInstanceID () % 10007 * 0.618034f, 1f) : 0f;
            // Seeding with the current position stops the first LateUpdate from counting the spawn
            // placement as a stride.
            previousPosition = transform.position;
        }

        /// <summary>Выравнивает локомоцию подчиненного по фазе вождя.</summary>
        public void SetWalkPhase (float value) { phase = UnityEngine.Mathf.Repeat (value, 1f); }

        /// <summary>Включает шаг или возвращает покой по дистанции текущего пуска.</summary>
        public void SetWalk (float distance) {
            // The call is ignored after death or while the rig is unusable; a zero or negative
            // distance falls back to idle instead of starting a walk.
            if (motion == Motion.Dead || !isActiveAndEnabled || settings == null || modelRoot == null) return;
            if (distance <= 0f) { SetIdle (); return; }
            motion = Motion.Walk;
        }
        /// <summary>Включает атаку с заданным прошедшим временем, замахом и длительностью.</summary>
        public void SetAttack (float elapsed, float attackWindup, float duration) {
            // Rejecting a non-positive windup, or a duration that is not longer than the windup,
            // keeps both divisors in the attack pose non-zero.
            if (motion == Motion.Dead || attackWindup <= 0f || duration <= attackWindup) return;
            motion = Motion.Attack;
            elapsedAttack = elapsed;
            windup = attackWindup;
            attackDuration = duration;
        }
        /// <summary>Возвращает стойку после краткой атаки.</summary>
        public void SetIdle () { if (motion != Motion.Dead) motion = Motion.Idle; }
        /// <summary>Применяет удар в текущем кадре до коллизий урона.</summary>
        public void ApplyAttackImpact (float attackWindup, float duration) {
            if (motion == Motion.Dead || !isActiveAndEnabled) return;
            // Setting elapsed to exactly the windup puts the swing at full impact with no recovery
            // yet.
            SetAttack (attackWindup, attackWindup, duration);
            // The pose is applied at full blend right away, so the arm reaches the strike position
            // within this same frame.
            ApplyLivingPose (1f);
            // Recording the frame makes LateUpdate skip its own pass, so it does not ease the
            // impact pose back toward the previous pose.
            impactFrame = UnityEngine.Time.frameCount;
        }
        /// <summary>Запускает однократное падение.</summary>
        public void PlayDeath () {
            // A repeated call is ignored, so the fall never restarts; deathTime is reset only on
            // the first call.
            if (motion == Motion.Dead) return;
            motion = Motion.Dead;
            deathTime = 0f;
        }

        void LateUpdate () {
            // Only horizontal movement counts toward the stride, so climbing or falling does not
            // advance the gait.
            UnityEngine.Vector3 delta = transform.position - previousPosition;
            delta.y = 0f;
            previousPosition = transform.position;
            // The position is tracked before this guard, so the first frame after a profile
            // arrives does not see an accumulated jump.
            if (settings == null) return;

            if (motion == Motion.Walk) {
                // Moving 0.0001 units or less in a frame (1e-8 squared) ends the walk, so a halted
                // soldier settles into idle without an explicit call.
                if (delta.sqrMagnitude <= 0.00000001f) motion = Motion.Idle;
                else {
                    // Stride is scaled by the model's vertical world scale, so larger soldiers
                    // take longer steps; for example, a stride of 1.2 at scale 1 and a 0.3 move
                    // advance phase by 0.25. The 0.0001 floor prevents division by zero at zero
                    // scale.
                    float scaledStride = strideLength * UnityEngine.Mathf.Max (0.0001f, UnityEngine.Mathf.Abs (modelRoot.lossyScale.y));
                    phase = UnityEngine.Mathf.Repeat (phase + delta.magnitude / scaledStride, 1f);
                }
            }
            // While time is paused, only an idle rig is re-posed, at full blend; walking,
            // attacking and dead rigs keep their last pose.
            if (UnityEngine.Time.deltaTime <= 0f) {
                if (motion == Motion.Idle) ApplyLivingPose (1f);
                return;
            }
            // Frame-rate-independent exponential easing: blendSpeed 10 with a 0.016 s frame gives
            // 1 - e^-0.16, about 0.148 of the remaining distance per frame.
            float blend = 1f - UnityEngine.Mathf.Exp (-blendSpeed * UnityEngine.Time.deltaTime);

            // A dead rig skips both the idle clock and the living pose.
            if (motion == Motion.Dead) { ApplyDeath (blend); return; }
            // The idle cycle length is floored at 0.1 s, so a zero setting cannot divide by zero.
            idlePhase = UnityEngine.Mathf.Repeat (idlePhase + UnityEngine.Time.deltaTime / UnityEngine.Mathf.Max (0.1f, idleCycleDuration), 1f);
            if (impactFrame == UnityEngine.Time.frameCount) return;
            ApplyLivingPose (blend);
        }

        /// <summary>Смешивает дыхание, походку и режим атаки без затирания состояния.</summary>
        void ApplyLivingPose (float blend) {
            walkingWeight = UnityEngine.Mathf.Lerp (walkingWeight, motion == Motion.Walk ? 1f : 0f, blend);
            // An attack drops the idle weight to zero at once, while other idle transitions ease
            // at the blend rate.
            idleWeight = motion == Motion.Attack ? 0f :
                UnityEngine.Mathf.Lerp (idleWeight, animateIdle && motion == Motion.Idle ? 1f : 0f, blend);
            float idleAngle = idlePhase * UnityEngine.Mathf.PI * 2f;
            float idleBreathing = UnityEngine.Mathf.Sin (idleAngle) * idleWeight;
            float idleSway = UnityEngine.Mathf.Sin (idleAngle + 0.8f) * idleBodySway * idleWeight;
            float idleArmSwing = UnityEngine.Mathf.Sin (idleAngle + 0.4f) * idleArmSway * idleWeight;

            // The gait angle drives arm swing once per cycle and hip bob twice: (1 - cos 2a)/2 is
            // 0 at phase 0 and 0.5 and peaks at 0.25 and 0.75.
            float angle = phase * UnityEngine.Mathf.PI * 2f;
            float arm = UnityEngine.Mathf.Sin (angle) * armSwing * walkingWeight;
            float bob = (1f - UnityEngine.Mathf.Cos (angle * 2f)) * 0.5f * hipBob * walkingWeight;
            // The hips sit below rest by 45% of hipDrop when standing and by the full hipDrop when
            // walking, plus bob and breathing; the reach correction further down is subtracted
            // after this.
            hips.localPosition = UnityEngine.Vector3.Lerp (hips.localPosition,
                hipsRest + UnityEngine.Vector3.up * (
                    -UnityEngine.Mathf.Lerp (hipDrop * 0.45f, hipDrop, walkingWeight) + bob +
                    idleBreathing * idleBreathingHeight), blend);

            float twist = UnityEngine.Mathf.Sin (angle) * 2f * walkingWeight + idleSway;
            float lean = 3f * walkingWeight + idleBreathing * idleBodySway * 0.5f;
            // The rest arm pitch is -75 for ranged soldiers and -30 otherwise, and the walking arm
            // swing is scaled again by swordArmSwing.
            float armPitch = (rangedAttack ? -75f : -30f) + arm * swordArmSwing + idleArmSwing * 0.5f;
            float blockPitch = -20f - arm - idleArmSwing;
            float forearmBend = 12f + idleArmSwing * 0.5f;
            float wristTwist = idleArmSwing * 0.25f;

            if (motion == Motion.Attack) {
                // The melee attack runs in three stages keyed to windup: raise completes at 65% of
                // the windup, impact fills the last 35%, and recover runs from windup to
                // attackDuration. For example, windup 0.5, duration 0.8 and elapsed 0.4 give
                // progress 0.8, raise 1, impact smoothstep(0.43) of about 0.39, and recover 0.
                float progress = elapsedAttack / windup;
                float raise = UnityEngine.Mathf.SmoothStep (0f, 1f, UnityEngine.Mathf.Clamp01 (progress / 0.65f));
                float impact = UnityEngine.Mathf.SmoothStep (0f, 1f, UnityEngine.Mathf.Clamp01 ((progress - 0.65f) / 0.35f));
                float recover = UnityEngine.Mathf.SmoothStep (0f, 1f, UnityEngine.Mathf.Clamp01 ((elapsedAttack - windup) / (attackDuration - windup)));
                // The arm climbs from -30 to -145, swings to impactArmPitch, then returns to -30
                // as recovery completes; twist and lean wind back and then forward, fading out
                // with recovery.
                armPitch = UnityEngine.Mathf.Lerp (UnityEngine.Mathf.Lerp (-30f, -145f, raise), impactArmPitch, impact);
                armPitch = UnityEngine.Mathf.Lerp (armPitch, -30f, recover);
                blockPitch = UnityEngine.Mathf.Lerp (-20f, -55f, raise * (1f - recover));
                twist = UnityEngine.Mathf.Lerp (-16f * raise, 16f, impact) * (1f - recover);
                lean = UnityEngine.Mathf.Lerp (-7f * raise, 14f, impact) * (1f - recover);
                forearmBend = UnityEngine.Mathf.Lerp (22f, 10f, impact);
                wristTwist = impactWristYaw * impact * (1f - recover);
            }
            // Ranged soldiers replace the melee values with a fixed held pose in which only the
            // forearm bend moves: it rises from 18 toward 65 over the windup and falls back as
            // release progresses afterwards.
            if (rangedAttack && motion == Motion.Attack) {
                float progress = UnityEngine.Mathf.Clamp01 (elapsedAttack / windup);
                float release = UnityEngine.Mathf.Clamp01 ((elapsedAttack - windup) / (attackDuration - windup));
                armPitch = -85f;
                blockPitch = -75f;
                twist = -12f;
                lean = 0f;
                forearmBend = UnityEngine.Mathf.Lerp (18f, 65f, progress * (1f - release));
                wristTwist = 0f;
            }

            // Twist and lean are split across the hips, spine and chest; the head counter-rotates
            // against both and adds its own idle turn.
            Pose (hips, new UnityEngine.Vector3 (0f, twist * 0.35f, idleSway * 0.25f), blend);
            Pose (spine, new UnityEngine.Vector3 (lean * 0.4f, twist * 0.3f, idleSway * 0.25f), blend);
            Pose (chest, new UnityEngine.Vector3 (lean * 0.6f, twist * 0.35f, idleSway * 0.5f), blend);
            Pose (head, new UnityEngine.Vector3 (-lean * 0.3f, -twist * 0.5f + UnityEngine.Mathf.Sin (idleAngle - 0.7f) * idleHeadTurn * idleWeight, -idleSway * 0.5f), blend);
            // During an attack the arms snap to the computed pose every frame instead of easing,
            // so the swing follows the elapsed time exactly.
            float armBlend = motion == Motion.Attack ? 1f : blend;
            Pose (leftArm, new UnityEngine.Vector3 (blockPitch, 0f, 68f), armBlend);
            Pose (rightArm, new UnityEngine.Vector3 (armPitch, 0f, -68f), armBlend);
            Pose (leftForearm, new UnityEngine.Vector3 (0f, 0f, forearmBend), armBlend);
            Pose (rightForearm, new UnityEngine.Vector3 (0f, 0f, rangedAttack && motion == Motion.Attack ? -12f : -forearmBend), armBlend);
            Pose (leftHand, UnityEngine.Vector3.zero, blend);
            Pose (rightHand, new UnityEngine.Vector3 (0f, wristTwist, 0f), armBlend);

            // The right foot runs half a cycle behind the left, and multiplying by walkingWeight
            // returns both feet to rest as walking fades.
            UnityEngine.Vector3 left = leftFootRest + StepOffset (phase) * walkingWeight;
            UnityEngine.Vector3 right = rightFootRest + StepOffset (UnityEngine.Mathf.Repeat (phase + 0.5f, 1f)) * walkingWeight;
            // The hips drop by the larger need of the two legs, measured after the hip placement
            // above, so the farther foot stays reachable.
            float requiredDrop = UnityEngine.Mathf.Max (
                RequiredHipDrop (leftThigh, left, leftUpperLength + leftLowerLength),
                RequiredHipDrop (rightThigh, right, rightUpperLength + rightLowerLength));
            hips.localPosition -= UnityEngine.Vector3.up * requiredDrop;
            // The legs are solved after the hips move because SolveLeg reads each thigh's current
            // world position.
            SolveLeg (leftThigh, leftShin, leftFoot, left, leftUpperDirection, leftLowerDirection, leftUpperLength, leftLowerLength);
            SolveLeg (rightThigh, rightShin, rightFoot, right, rightUpperDirection, rightLowerDirection, rightUpperLength, rightLowerLength);
        }

        /// <summary>Возвращает смещение стопы относительно нейтральной посадки.</summary>
        UnityEngine.Vector3 StepOffset (float t) {
            // Stance covers t in [0, stanceFraction), where the planted foot slides from +range/2
            // to -range/2 along z; swing covers the rest, lifting the foot by footLift times sin
            // squared while easing it forward. For example, stride 1 and stanceFraction 0.6 give
            // range 0.6; t 0.3 gives z 0, and t 0.8 gives swing 0.5, full lift and z 0.
            float range = strideLength * stanceFraction;
            if (t < stanceFraction)
                return new UnityEngine.Vector3 (0f, 0f, UnityEngine.Mathf.Lerp (range * 0.5f, -range * 0.5f, t / (stanceFraction)));
            float swing = (t - stanceFraction) / (1f - stanceFraction);
            float arc = UnityEngine.Mathf.Sin (swing * UnityEngine.Mathf.PI);
            return new UnityEngine.Vector3 (0f, arc * arc * footLift,
                UnityEngine.Mathf.Lerp (-range * 0.5f, range * 0.5f, UnityEngine.Mathf.SmoothStep (0f, 1f, swing)));
        }

        /// <summary>Разворачивает двухкостную ногу как IK без растяжения кости.</summary>
        void SolveLeg (UnityEngine.Transform thigh, UnityEngine.Transform shin, UnityEngine.Transform foot,
            UnityEngine.Vector3 target, UnityEngine.Vector3 upperRest, UnityEngine.Vector3 lowerRest,
            float upperLength, float lowerLength) {
            // Works in modelRoot space, where the foot targets are defined.
            UnityEngine.Vector3 hip = modelRoot.InverseTransformPoint (thigh.position);
            UnityEngine.Vector3 toTarget = target - hip;
            // The distance is clamped just inside [|upper - lower|, upper + lower], so a knee
            // triangle always exists and the bones never stretch.
            float distance = UnityEngine.Mathf.Clamp (toTarget.magnitude, 0.001f + UnityEngine.Mathf.Abs (upperLength - lowerLength),
                upperLength + lowerLength - 0.001f);
            UnityEngine.Vector3 direction = toTarget.normalized;
            // By the law of cosines, along is the knee's projection onto the hip-target axis and
            // across is its offset from that axis; for example, two bones of 0.5 and a distance of
            // 0.8 give along 0.4 and across 0.3.
            float along = (upperLength * upperLength - lowerLength * lowerLength + distance * distance) / (2f * distance);
            float across = UnityEngine.Mathf.Sqrt (UnityEngine.Mathf.Max (0f, upperLength * upperLength - along * along));
            // The knee is pushed toward the model's forward axis with its component along the leg
            // removed, so the knees bend forward.
            UnityEngine.Vector3 side = UnityEngine.Vector3.ProjectOnPlane (UnityEngine.Vector3.forward, direction).normalized;
            UnityEngine.Vector3 knee = hip + direction * along + side * across;
            // When the target is out of reach, the shin points at this clamped point rather than
            // at the real target.
            UnityEngine.Vector3 solvedTarget = hip + direction * distance;

            // FromToRotation turns each rest bone vector onto its solved direction, and
            // modelRoot.rotation carries the result into world space; the foot copies the root
            // rotation so it stays level.
            thigh.rotation = modelRoot.rotation * UnityEngine.Quaternion.FromToRotation (upperRest, knee - hip);
            shin.rotation = modelRoot.rotation * UnityEngine.Quaternion.FromToRotation (lowerRest, solvedTarget - knee);
            foot.rotation = modelRoot.rotation;
        }
        /// <summary>Вычисляет минимальное опускание таза, чтобы две кости достали текущую стопу.</summary>
        float RequiredHipDrop (UnityEngine.Transform thigh, UnityEngine.Vector3 target, float legLength) {
            UnityEngine.Vector3 hip = modelRoot.InverseTransformPoint (thigh.position);
            UnityEngine.Vector3 horizontal = target - hip;
            // reach is kept 0.005 short of the full leg. The value named horizontalDistance is the
            // vertical room left after the foot's x/z offset, and any height beyond it becomes
            // drop. For example, leg 1, z offset 0.3 and hip 1.0 above the foot give sqrt(0.990025
            // - 0.09), about 0.9487, so the drop is about 0.051.
            float reach = UnityEngine.Mathf.Max (0.001f, legLength - 0.005f);
            float horizontalDistance = UnityEngine.Mathf.Sqrt (UnityEngine.Mathf.Max (
                0f, reach * reach - horizontal.x * horizontal.x - horizontal.z * horizontal.z));
            return UnityEngine.Mathf.Max (0f, hip.y - target.y - horizontalDistance);
        }
        /// <summary>Плавно переводит риг в лежачую позу.</summary>
        void ApplyDeath (float blend) {
            // deathTime only grows; fall eases from 0 to 1 over fallDuration (floored at 0.1 s)
            // and scales the hip height and the torso and leg angles, while the arms and feet move
            // to fixed angles at the blend rate.
            deathTime += UnityEngine.Time.deltaTime;
            float fall = UnityEngine.Mathf.SmoothStep (0f, 1f,
                UnityEngine.Mathf.Clamp01 (deathTime / UnityEngine.Mathf.Max (0.1f, fallDuration)));
            hips.localPosition = UnityEngine.Vector3.Lerp (hips.localPosition,
                new UnityEngine.Vector3 (hipsRest.x,
                    UnityEngine.Mathf.Lerp (hipsRest.y, fallenHipHeight, fall), hipsRest.z), blend);
            // The hips roll -85 degrees around z, and the legs are posed directly, without IK.
            Pose (hips, new UnityEngine.Vector3 (0f, 0f, -85f * fall), blend);
            Pose (spine, new UnityEngine.Vector3 (15f * fall, 0f, 0f), blend);
            Pose (chest, new UnityEngine.Vector3 (10f * fall, 0f, 0f), blend);
            Pose (head, new UnityEngine.Vector3 (15f * fall, 0f, 0f), blend);
            Pose (leftArm, new UnityEngine.Vector3 (-35f, 0f, 75f), blend);
            Pose (rightArm, new UnityEngine.Vector3 (-25f, 0f, -70f), blend);
            Pose (leftForearm, new UnityEngine.Vector3 (0f, 0f, 35f), blend);
            Pose (rightForearm, new UnityEngine.Vector3 (0f, 0f, -30f), blend);
            Pose (leftThigh, new UnityEngine.Vector3 (-10f * fall, 0f, -5f * fall), blend);
            Pose (rightThigh, new UnityEngine.Vector3 (10f * fall, 0f, 5f * fall), blend);
            Pose (leftShin, new UnityEngine.Vector3 (20f * fall, 0f, 0f), blend);
            Pose (rightShin, new UnityEngine.Vector3 (25f * fall, 0f, 0f), blend);
            Pose (leftFoot, UnityEngine.Vector3.zero, blend);
            Pose (rightFoot, UnityEngine.Vector3.zero, blend);
        }

        static void Pose (UnityEngine.Transform bone, UnityEngine.Vector3 angles, float blend) {
            // Slerps the bone's local rotation toward the Euler target by blend: 1 snaps to it and
            // 0 keeps the current rotation.
            bone.localRotation = UnityEngine.Quaternion.Slerp (bone.localRotation, UnityEngine.Quaternion.Euler (angles), blend);
        }
    }
}
