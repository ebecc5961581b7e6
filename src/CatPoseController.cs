/*
 * Runs a physics-driven pet cat item that sits or follows its owner, fights nearby enemies,
 * scratches valuables, opens furniture and heals nearby players depending on its breed. Update
 * runs on every client: it reads the shared room state, handles the E-key sit toggle, regenerates
 * health, tracks spin stamina and drives the visible pose, spin and waddle. FixedUpdate moves the
 * body only where HasSimulationAuthority is true, and picks one behaviour per physics step in
 * priority order: held, sitting, teleport to owner, shoo flee, low-HP flee, spin attack, valuable
 * scratch, furniture opening, then follow and wander. Game types are reached by name through
 * Harmony reflection and cached once in static fields by InitReflection. State is shared as a
 * pipe-separated string in a Photon room custom property keyed by the cat's view ID, written by
 * BroadcastCatStateToRoom and read by PollRoomPropertiesSync.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Photon.Pun;
using Photon.Realtime;
using HarmonyLib;

namespace MyRepoMod
{
    /// <summary>
    /// One instance per spawned cat. It keeps its behaviour state in the private fields below, and
    /// other clients learn that state only through the room property string, not through per-field
    /// synchronisation.
    /// </summary>
    public class CatPoseController : MonoBehaviour
    {
        /// <summary>
        /// Transform that receives the pose offsets each Update. Awake falls back to a child named
        /// "OrangeCatVisual" and then to the cat's own transform, so it is set once Awake has run.
        /// </summary>
        public Transform visualRoot;

        /// <summary>
        /// Registry of enabled cats, kept by OnEnable and OnDisable. The Contains check in OnEnable
        /// stops a re-enabled cat from being listed twice.
        /// </summary>
        public static readonly List<CatPoseController> ActiveCats = new List<CatPoseController>();
        /// <summary>
        /// Scratch array shared by every cat's NonAlloc overlap queries, so its contents are only
        /// valid until the next query on any instance. A query returns at most 64 colliders and
        /// drops the rest.
        /// </summary>
        private static readonly Collider[] OverlapBuffer = new Collider[64];

        /// <summary>
        /// Seconds a valuable attack lasts. Update counts it down, and HandleValuableAttack only
        /// lands damage once it reaches 0.8 or less, that is after 2.2 seconds of circling.
        /// </summary>
        public const float ValuableAttackDuration = 3f;
        /// <summary>
        /// Fixed volume used while battle music plays. StopBattleMusicImmediate and
        /// UpdateBattleMusic reset it to 0 when stopping.
        /// </summary>
        public const float MaxBattleAudioVolume = 0.24f;
        /// <summary>
        /// Seconds a shoo flee lasts. ApplyShooLocal and the room sync set it, and FixedUpdate
        /// counts it down on both authority and non-authority clients.
        /// </summary>
        public const float ShooFleeDuration = 2.2f;
        /// <summary>
        /// Radius of the furniture overlap search and the starting bound for its nearest-candidate
        /// distance, so nothing farther than 9 m is picked.
        /// </summary>
        public const float InteractableVisionRange = 9f;
        /// <summary>
        /// Reused for several distances: the owner-to-cat and owner-to-object limits for furniture,
        /// the radius of the valuable roll, the longest clear distance scored when picking a flee
        /// direction, and the range inside which MakeMonsterReactToCat redirects an enemy.
        /// </summary>
        public const float MaxDistanceFromPlayerForInteractable = 7.5f;
        /// <summary>
        /// FixedUpdate teleports the cat next to its owner as soon as it is farther than this.
        /// Between 8.5 m and this distance it teleports only after 4 seconds.
        /// </summary>
        public const float FarTeleportDistance = 16f;
        /// <summary>
        /// An auto-heal sit ends with a teleport when the owner walks farther than this from the
        /// resting cat.
        /// </summary>
        public const float AutoHealSitTeleportDistance = 10.5f;
        /// <summary>
        /// White-cat healing: the player must be within 2.2 m, gets 1 HP per tick every 3 seconds,
        /// and only while below 40 HP. For example, a player at 38 goes to 39 and then to 40, and
        /// after that nothing more is healed.
        /// </summary>
        private const float WhiteCatHealRadius = 2.2f;
        private const float WhiteCatHealInterval = 3f;
        private const int WhiteCatHealAmount = 1;
        private const int WhiteCatHealMaxPlayerHp = 40;

        #region Attributes & Fields

        // Live public combat stats
        public float currentHp = 200f;
        // Serialized, so a cat spawned from a breed's prefab keeps that breed until Awake detects
        // it; an unset breed reads as Orange and DetectVariantFromObject would match Orange first.
        [field: SerializeField] public CatBreed Breed { get; private set; }
        /// <summary>
        /// Default stats. ApplyBreedConfiguration overwrites all of them for each known breed.
        /// </summary>
        public float MaxHp { get; private set; } = 200f;
        /// <summary>
        /// Below this HP the cat stops fighting, flees and then sits to heal. Several checks in
        /// Update, FixedUpdate and the music logic compare currentHp against it.
        /// </summary>
        public float FleeHpThreshold { get; private set; } = 45f;
        public float SitHpRegenPerSec { get; private set; } = 3f;
        public float WalkHpRegenPerSec { get; private set; } = 1f;
        public int MinStrikeDamage { get; private set; } = 6;
        public int MaxStrikeDamage { get; private set; } = 8;
        public float StrikeInterval { get; private set; } = 0.85f;
        public float SpeedMultiplier { get; private set; } = 1f;
        public float EnemyAggroDetectRange { get; private set; } = 11f;
        public bool CanScratchValuables { get; private set; } = true;
        /// <summary>
        /// Chance denominator for scratching a seen valuable: Random.Range(0, N) == 0 is a 1-in-N
        /// roll, so 10 gives 10 percent.
        /// </summary>
        public int ValuableScratchChanceDenominator { get; private set; } = 10;
        public bool CanOpenDoorsAndDrawers { get; private set; } = true;
        /// <summary>
        /// Positive values cap the total strike damage this cat deals to one enemy. Values of 0 or
        /// below switch the cap off.
        /// </summary>
        public int MaxCumulativeDamagePerEnemy { get; private set; } = 50;
        /// <summary>
        /// Positive values make CanEngageMonster refuse enemies whose known HP is above this. -1
        /// switches the filter off.
        /// </summary>
        public int OnlyAttackEnemyBelowHp { get; private set; } = -1;
        /// <summary>
        /// Seconds of continuous spinning before the cat is forced to rest for
        /// ExhaustionRestDuration.
        /// </summary>
        public float MaxContinuousSpinDuration { get; private set; } = 4.5f;
        public float ExhaustionRestDuration { get; private set; } = 3.5f;
        // Status fields
        private bool _breedConfigured = false;
        /// <summary>
        /// Starts true, so a freshly spawned cat sits until toggled, shooed or made to stand.
        /// </summary>
        private bool _isSitting = true;
        private bool _isBrokenDead = false;
        /// <summary>
        /// Set only by the low-HP flee when it ends. Update clears it once HP recovers or the owner
        /// is far away, which makes the cat stand again.
        /// </summary>
        private bool _isAutoHealingSit = false;
        /// <summary>
        /// Pose weight between 0 (standing) and 1 (sitting), moved toward its target at 7 per
        /// second in Update.
        /// </summary>
        private float _sitBlend = 1f;
        private float _waddleTimer = 0f;
        /// <summary>
        /// Next time Update may push a periodic state broadcast. The broadcasts are spaced 0.65 s
        /// apart.
        /// </summary>
        private float _nextNetSyncTime = 0f;
        /// <summary>
        /// Starts at -10 so the first toggle passes the 0.35 s debounce in TogglePose.
        /// </summary>
        private float _lastToggleTime = -10f;
        /// <summary>
        /// Last room payload applied. PollRoomPropertiesSync skips payloads equal to it, and
        /// BroadcastCatStateToRoom sets it too so this client does not re-apply its own echo.
        /// </summary>
        private string _lastAppliedRoomState = string.Empty;
        /// <summary>
        /// Last payload written to the room. Identical payloads are not sent again.
        /// </summary>
        private string _lastSentRoomState = string.Empty;
        /// <summary>
        /// Counter raised by every local shoo and sent in the payload. A client that reads a larger
        /// value starts its own flee, so each shoo plays once everywhere.
        /// </summary>
        private int _shooSequence = 0;
        /// <summary>
        /// Damage dealt per enemy instance ID, used for MaxCumulativeDamagePerEnemy. Nothing here
        /// removes entries, so an enemy that reached the cap stays capped for this cat's lifetime.
        /// </summary>
        private readonly Dictionary<int, int> _damageDealtToEnemyMap = new Dictionary<int, int>();
        /// <summary>
        /// +1 or -1 multiplier for hinge force and torque, chosen when a target is found so the
        /// push goes toward the hinge limit with more travel left.
        /// </summary>
        private float _hingeOpenSign = 1f;

        // Local authority prevents remote out-of-date states from jerking the cat
        private float _localAuthorityLockUntil = 0f;
        /// <summary>
        /// Static, so all cats share one enemy list refreshed at most every 0.45 s of unscaled
        /// time.
        /// </summary>
        private static float _nextEnemyCacheTime = 0f;
        private static Component[] _cachedSceneEnemies = Array.Empty<Component>();

        // Energy fields
        private float _spinStaminaTimer = 0f;
        /// <summary>
        /// CanEngageMonster refuses every enemy until this time, which gives the rest period after
        /// a long spin or after reaching the damage cap.
        /// </summary>
        private float _exhaustedUntilTime = 0f;
        private float _nextWhiteCatHealTime = 0f;

        // Shoo
        private float _shooFleeTimer = 0f;
        /// <summary>
        /// Point the cat flees away from. It is re-used at each re-plan while the shoo lasts.
        /// </summary>
        private Vector3 _shooScareOrigin = Vector3.zero;
        private Vector3 _shooTargetPoint = Vector3.zero;
        /// <summary>
        /// Re-plan times for the shoo path. The flee target is recomputed every 0.55 s, or sooner
        /// on arrival.
        /// </summary>
        private float _nextShooPathScanTime = 0f;

        // Low HP flee
        private Vector3 _lowHpFleeTarget = Vector3.zero;
        /// <summary>
        /// Where the current low-HP flee began. The flee only counts as arrived after 1.5 m of
        /// horizontal travel from here.
        /// </summary>
        private Vector3 _lowHpFleeStartPos = Vector3.zero;
        /// <summary>
        /// False means the next HandleFleeWhenLowHp call starts a fresh flee. Grabs, toggles, shoos
        /// and auto-heal exits reset it.
        /// </summary>
        private bool _hasLowHpFleeStartPos = false;
        private float _lowHpFleeElapsed = 0f;
        private float _nextLowHpFleeScanTime = 0f;

        // Nearby interactables (chests, drawers)
        private Rigidbody _targetInteractableRb = null;
        /// <summary>
        /// Game hinge component found on or above the target rigidbody, or null.
        /// GentlyOpenDoorDrawerOrChest flips its open and closed flags.
        /// </summary>
        private Component _targetHingeComp = null;
        /// <summary>
        /// Pose of the target when it was found. The open check measures movement against these
        /// values.
        /// </summary>
        private Vector3 _interactableClosedPos = Vector3.zero;
        private Quaternion _interactableClosedRot = Quaternion.identity;
        /// <summary>
        /// Seconds spent pushing the current target. After 2.6 s the object counts as done even if
        /// it did not move.
        /// </summary>
        private float _interactableTimer = 0f;
        private float _nextInteractableScanTime = 0f;
        /// <summary>
        /// Instance IDs of objects already opened or tried. IsInteractableCandidate rejects them,
        /// so each object is handled once.
        /// </summary>
        private readonly HashSet<int> _openedInteractableIds = new HashSet<int>();

        // Movement
        private Transform _targetPlayer = null;
        /// <summary>
        /// Owner's avatar component when known. IsOwnedByLocalPlayer compares against it and
        /// BroadcastCatStateToRoom refreshes the view ID from it.
        /// </summary>
        private Component _ownerAvatarComp = null;
        /// <summary>
        /// Owner's PhotonView ID. Values of 0 or below mean unknown.
        /// </summary>
        private int _ownerViewId = -1;
        private string _ownerName = string.Empty;
        /// <summary>
        /// Horizontal offset from the owner that the cat idles toward while close enough.
        /// PickNewWanderOffset replaces it.
        /// </summary>
        private Vector3 _wanderOffset = Vector3.zero;
        private float _nextWanderPickTime = 0f;
        /// <summary>
        /// Position sampled every 0.55 s of movement. If the cat moved less than 0.15 m since then,
        /// it counts as stuck.
        /// </summary>
        private Vector3 _lastStuckCheckPos = Vector3.zero;
        private float _stuckTimer = 0f;
        /// <summary>
        /// Seconds spent between 8.5 m and 16 m from the owner. Reaching 4 seconds triggers a
        /// teleport.
        /// </summary>
        private float _farStuckTimer = 0f;
        /// <summary>
        /// While positive, ComputeAvoidanceDirection ignores the wanted direction and backs away
        /// along _unstuckBackoffNormal. Step jumps are also suppressed.
        /// </summary>
        private float _unstuckBackoffTimer = 0f;
        private Vector3 _unstuckBackoffNormal = Vector3.zero;
        /// <summary>
        /// Preferred side, +1 or -1, for wall following and the order of the avoidance fan search.
        /// _wallFollowLockUntil limits how often it may flip.
        /// </summary>
        private int _wallFollowSign = 1;
        private float _wallFollowLockUntil = 0f;
        /// <summary>
        /// Layer mask for ground and obstacle casts, built in Awake. -1 means every layer until
        /// Awake removes the grab-object, player and ignore-raycast layers.
        /// </summary>
        private int _navMask = -1;

        // Physics & slope alignment
        private Vector3 _groundNormal = Vector3.up;
        /// <summary>
        /// Result of the last SampleGroundSurface. Slope alignment, step jumps and attack hops
        /// depend on it.
        /// </summary>
        private bool _isGrounded = false;
        private float _nextJumpAllowedTime = 0f;

        // Combat
        private bool _isSpinAttacking = false;
        /// <summary>
        /// Battle music flag as received from the authority. Non-authority clients follow it
        /// instead of deciding for themselves.
        /// </summary>
        private bool _netBattleMusicPlaying = false;
        /// <summary>
        /// Starts at -10 so the 0.7 s damage cooldown in TakeDamage does not block the first hit.
        /// </summary>
        private float _lastHurtTime = -10f;
        /// <summary>
        /// Visual spin angle in degrees, wrapped to 0 to 360 and reset when the cat is not
        /// attacking.
        /// </summary>
        private float _oiiaSpinAngle = 0f;
        private float _nextHopTime = 0f;
        private float _nextStrikeTime = 0f;
        private float _enemyScanTimer = 0f;
        /// <summary>
        /// Seconds the current enemy has been out of sight, advanced in 0.25 s steps by the
        /// FixedUpdate scan. At 1.2 it forces a new search.
        /// </summary>
        private float _enemyLostTimer = 0f;
        /// <summary>
        /// Current combat target. Its presence makes FixedUpdate run the spin attack instead of
        /// lower-priority behaviours.
        /// </summary>
        private Component _nearestEnemy = null;

        // Valuable Interaction
        private bool _isAttackingValuable = false;
        /// <summary>
        /// Remaining seconds of the current valuable attack, counted down in Update.
        /// </summary>
        private float _valuableAttackTimer = 0f;
        private Component _targetValuable = null;
        private float _valuableScanTimer = 0f;
        /// <summary>
        /// Makes sure one valuable attack damages its target once, either in range during the
        /// attack or at the end in FinishValuableAttack.
        /// </summary>
        private bool _valuableDamagedThisAttack = false;
        /// <summary>
        /// Valuables already attacked or rolled for. TryRollChanceToAttackSeenValuable skips them,
        /// so each valuable gets one chance roll.
        /// </summary>
        private readonly HashSet<int> _processedValuableIds = new HashSet<int>();

        // Visuals & Audio
        private AudioSource _battleAudioSource = null;
        /// <summary>
        /// World-space HP bar made by CreateWorldHpBar. The fill pivot is scaled on X to show the
        /// HP fraction.
        /// </summary>
        private Transform _hpBarRoot = null;
        private Transform _hpBarFillPivot = null;
        private MeshRenderer _hpBarFillRenderer = null;
        private Material _hpBarFillMat = null;
        private TextMesh _ownerNameText = null;

        // Native unity / photon caches
        private ItemAttributes _itemAttributes;
        /// <summary>
        /// Game grab component on the cat. Its grabbed flag and its reflected grabber list decide
        /// whether the cat counts as held.
        /// </summary>
        private PhysGrabObject _physGrab;
        private PhotonView _photonView;
        private Rigidbody _rb;
        /// <summary>
        /// Meshes whose blend shapes ApplyBuiltInPose drives, gathered from visualRoot including
        /// inactive children.
        /// </summary>
        private SkinnedMeshRenderer[] _skinnedRenderers;
        private Animator _animator;
        private Animation _legacyAnimation;
        /// <summary>
        /// Rest pose of visualRoot captured in Awake. Update rebuilds the pose from these values
        /// each frame, so offsets do not pile up.
        /// </summary>
        private Vector3 _defaultVisualPos;
        private Quaternion _defaultVisualRot;

        public bool IsSitting => _isSitting;
        public bool IsBrokenDead => _isBrokenDead;
        /// <summary>
        /// Also true while scratching a valuable, since both use the spinning visual.
        /// </summary>
        public bool IsSpinAttacking => _isSpinAttacking || _isAttackingValuable;
        /// <summary>
        /// True if any one of three owner clues is set: a target transform, a non-blank owner name
        /// or a positive owner view ID.
        /// </summary>
        public bool HasAssignedOwner => _targetPlayer != null || !string.IsNullOrWhiteSpace(_ownerName) || _ownerViewId > 0;

        /// <summary>
        /// Works through identity matches from strongest to weakest: the same avatar component, a
        /// target transform at or under the local avatar, the same PhotonView ID, the same player
        /// name ignoring case, then the main camera and the Photon nickname. It returns false
        /// straight away when no owner clue exists.
        /// </summary>
        public bool IsOwnedByLocalPlayer()
        {
            if (!HasAssignedOwner) return false;
            InitReflection();

            if (_playerAvatarInstanceField != null)
            {
                // The avatar type's static "instance" field is read with a null target and treated
                // as the local player's avatar.
                var local = _playerAvatarInstanceField.GetValue(null) as Component;
                if (local != null)
                {
                    if (_ownerAvatarComp != null && _ownerAvatarComp == local) return true;
                    if (_targetPlayer != null)
                    {
                        if (_targetPlayer == local.transform || _targetPlayer.IsChildOf(local.transform)) return true;
                    }
                    var pv = local.GetComponentInParent<PhotonView>();
                    if (pv != null && _ownerViewId > 0 && pv.ViewID == _ownerViewId) return true;
                    string localName = ExtractPlayerName(local);
                    if (!string.IsNullOrWhiteSpace(localName) && !string.IsNullOrWhiteSpace(_ownerName) &&
                        string.Equals(localName, _ownerName, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            // Matches the offline fallback in UpdateOwnerFromInteractingPlayer, which can bind the
            // main camera as the owner transform.
            if (Camera.main != null && _targetPlayer == Camera.main.transform) return true;
            if (!string.IsNullOrWhiteSpace(PhotonNetwork.NickName) && !string.IsNullOrWhiteSpace(_ownerName) &&
                string.Equals(PhotonNetwork.NickName.Trim(), _ownerName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Matched by a case-insensitive substring of the active scene name. Furniture opening and
        /// valuable scratching are skipped while it returns true.
        /// </summary>
        private static bool IsShopScene()
        {
            string sceneName = SceneManager.GetActiveScene().name;
            return !string.IsNullOrEmpty(sceneName) &&
                   sceneName.IndexOf("Shop", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Overwrites every stat property for the three listed breeds, and any other enum value
        /// keeps the previous stats. The first call fills HP to MaxHp. A later change of breed only
        /// lowers HP to the new maximum: an Orange cat at 150 HP that becomes Black ends at 140,
        /// while a Black cat at 100 HP that becomes Orange stays at 100. Re-applying the same breed
        /// leaves HP alone.
        /// </summary>
        public void ApplyBreedConfiguration(CatBreed breed)
        {
            // Computed before Breed is overwritten, because afterwards the comparison would always
            // be equal.
            bool breedChanged = !_breedConfigured || Breed != breed;
            Breed = breed;

            switch (breed)
            {
                case CatBreed.Orange:
                    MaxHp = 210f;
                    FleeHpThreshold = 45f;
                    SitHpRegenPerSec = 3.0f;
                    WalkHpRegenPerSec = 1.0f;
                    MinStrikeDamage = 6;
                    MaxStrikeDamage = 8;
                    StrikeInterval = 0.78f;
                    SpeedMultiplier = 1.12f;
                    EnemyAggroDetectRange = 12f;
                    CanScratchValuables = true;
                    ValuableScratchChanceDenominator = 10;
                    CanOpenDoorsAndDrawers = true;
                    MaxCumulativeDamagePerEnemy = 50;
                    OnlyAttackEnemyBelowHp = -1;
                    MaxContinuousSpinDuration = 4.5f;
                    ExhaustionRestDuration = 3.5f;
                    break;

                // Black is fast but fragile: it flees below 70 of 140 HP. It has no per-enemy
                // damage cap, but CanEngageMonster only lets it fight enemies whose known HP is 50
                // or less, and it cannot scratch valuables or open furniture.
                case CatBreed.Black:
                    MaxHp = 140f;
                    FleeHpThreshold = 70f;
                    SitHpRegenPerSec = 3.0f;
                    WalkHpRegenPerSec = 1.0f;
                    MinStrikeDamage = 4;
                    MaxStrikeDamage = 6;
                    StrikeInterval = 0.85f;
                    SpeedMultiplier = 1.28f;
                    EnemyAggroDetectRange = 12.5f;
                    CanScratchValuables = false;
                    ValuableScratchChanceDenominator = 9999;
                    CanOpenDoorsAndDrawers = false;
                    MaxCumulativeDamagePerEnemy = -1;
                    OnlyAttackEnemyBelowHp = 50;
                    MaxContinuousSpinDuration = 7.0f;
                    ExhaustionRestDuration = 2.5f;
                    break;

                // White is slow and regenerates fastest. Its 4.5 m aggro range also limits fights
                // to enemies within 4.5 m of the owner in CanEngageMonster, and
                // HealNearbyPlayersIfWhiteCat gives it player healing while it sits.
                case CatBreed.White:
                    MaxHp = 185f;
                    FleeHpThreshold = 50f;
                    SitHpRegenPerSec = 6.0f;
                    WalkHpRegenPerSec = 2.0f;
                    MinStrikeDamage = 3;
                    MaxStrikeDamage = 5;
                    StrikeInterval = 0.95f;
                    SpeedMultiplier = 0.92f;
                    EnemyAggroDetectRange = 4.5f;
                    CanScratchValuables = false;
                    ValuableScratchChanceDenominator = 9999;
                    CanOpenDoorsAndDrawers = false;
                    MaxCumulativeDamagePerEnemy = -1;
                    OnlyAttackEnemyBelowHp = -1;
                    MaxContinuousSpinDuration = 5.5f;
                    ExhaustionRestDuration = 3.0f;
                    break;
            }


            // Awake sets currentHp to MaxHp again after this call, so an Awake-time configuration
            // ends at full HP either way.
            if (!_breedConfigured)
            {
                currentHp = MaxHp;
                _breedConfigured = true;
            }
            else if (breedChanged)
            {
                currentHp = Mathf.Min(currentHp, MaxHp);
            }
        }

        #endregion

        #region Reflection Setup

        /// <summary>
        /// Game types resolved by name at run time. Any of them can stay null when the name is not
        /// found, which switches off the features that depend on it.
        /// </summary>
        private static Type _enemyType;
        private static Type _enemyHealthType;
        private static Type _hurtColliderType;
        private static Type _navMeshAgentType;
        private static Type _valuableObjectType;
        private static Type _impactDetectorType;
        private static Type _playerAvatarType;
        private static Type _playerHealthType;
        private static Type _grabberType;
        private static Type _hingeType;

        /// <summary>
        /// Hurt overloads sorted by parameter count, so ApplyStrikeDamageToMonster tries the
        /// shortest signature first.
        /// </summary>
        private static MethodInfo[] _enemyHurtMethods;
        private static MethodInfo _enemyDeathMethod;
        private static FieldInfo _enemyHealthField;
        private static FieldInfo _enemyCurrentStateField;
        private static FieldInfo _enemyTargetPlayerField;
        private static FieldInfo _enemyVisionField;
        private static MethodInfo _visionTriggerMethod;
        private static MethodInfo _enemySetChaseTargetMethod;
        private static MethodInfo _navSetDestinationMethod;
        private static PropertyInfo _navIsOnNavMeshProp;

        private static FieldInfo _valuableDollarCurrentField;
        private static MethodInfo _valuableDollarSetMethod;
        private static MethodInfo _impactBreakMethod;
        private static MethodInfo _impactDestroyMethod;
        private static FieldInfo _playerGrabbingField;
        private static FieldInfo _grabDisableField;
        private static FieldInfo _grabberAvatarField;
        private static FieldInfo _grabberIsLocalField;
        private static FieldInfo _grabberInstanceField;
        private static FieldInfo _grabberGrabbedObjectField;
        private static FieldInfo _playerNameField;
        private static FieldInfo _playerAvatarInstanceField;
        private static FieldInfo _playerHealthField;
        private static MethodInfo _playerHealMethod;
        private static FieldInfo _hingeClosedField;
        private static FieldInfo _hingeOpenField;
        private static MethodInfo _hingeOpenMethod;

        /// <summary>
        /// Boxed "Chase" value of the enemy state enum, written into enemies by
        /// MakeMonsterReactToCat. It is null when that member does not exist.
        /// </summary>
        private static object _chaseStateEnumValue;
        /// <summary>
        /// Set before any lookup, so the lookups run once per process and every cat shares the
        /// results.
        /// </summary>
        private static bool _reflectionInitialized;

        /// <summary>
        /// Fills every reflection handle in one pass. Each group depends on its type being found,
        /// and names with several possible spellings are tried in order with ?? fallbacks.
        /// </summary>
        private static void InitReflection()
        {
            if (_reflectionInitialized) return;
            _reflectionInitialized = true;

            _enemyType = AccessTools.TypeByName("Enemy");
            _enemyHealthType = AccessTools.TypeByName("EnemyHealth");
            _hurtColliderType = AccessTools.TypeByName("HurtCollider");
            _navMeshAgentType = AccessTools.TypeByName("UnityEngine.AI.NavMeshAgent");
            _valuableObjectType = AccessTools.TypeByName("ValuableObject");
            _impactDetectorType = AccessTools.TypeByName("PhysGrabObjectImpactDetector");
            _playerAvatarType = AccessTools.TypeByName("PlayerAvatar");
            _playerHealthType = AccessTools.TypeByName("PlayerHealth");
            _grabberType = AccessTools.TypeByName("PhysGrabber");
            _hingeType = AccessTools.TypeByName("PhysGrabHinge");

            if (_hingeType != null)
            {
                _hingeClosedField = AccessTools.Field(_hingeType, "closed") ?? AccessTools.Field(_hingeType, "isClosed");
                _hingeOpenField = AccessTools.Field(_hingeType, "open") ?? AccessTools.Field(_hingeType, "isOpen");
                // Takes the first parameterless instance method whose name contains "Open" or
                // "Unlock". GetMethods returns members in no guaranteed order, so which one is
                // picked when several match is not fixed.
                _hingeOpenMethod = _hingeType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => (m.Name.Contains("Open") || m.Name.Contains("Unlock")) && m.GetParameters().Length == 0);
            }

            if (_enemyType != null)
            {
                _enemyCurrentStateField = AccessTools.Field(_enemyType, "CurrentState");
                if (_enemyCurrentStateField != null && _enemyCurrentStateField.FieldType.IsEnum)
                {
                    // Enum.Parse throws when the enum has no "Chase" member. The catch leaves the
                    // value null, which turns off the forced chase state.
                    try { _chaseStateEnumValue = Enum.Parse(_enemyCurrentStateField.FieldType, "Chase"); } catch { _chaseStateEnumValue = null; }
                }

                if (_playerAvatarType != null)
                {
                    // The first field on the enemy whose type is exactly the player avatar type is
                    // treated as the enemy's player target.
                    _enemyTargetPlayerField = _enemyType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        .FirstOrDefault(f => f.FieldType == _playerAvatarType);
                    _enemySetChaseTargetMethod = _enemyType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        .FirstOrDefault(m => m.Name.Contains("Chase") && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == _playerAvatarType);
                }

                _enemyVisionField = AccessTools.Field(_enemyType, "Vision");
                if (_enemyVisionField != null)
                {
                    // Searched on the type of the enemy's Vision field: the first parameter must
                    // be an int, which MakeMonsterReactToCat fills with the target's PhotonView
                    // ID.
                    _visionTriggerMethod = _enemyVisionField.FieldType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        .FirstOrDefault(m => m.Name.Contains("VisionTrigger") && m.GetParameters().Length >= 1 && m.GetParameters()[0].ParameterType == typeof(int));
                }
            }

            if (_enemyHealthType != null)
            {
                _enemyHurtMethods = _enemyHealthType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(m => (m.Name == "Hurt" || m.Name == "HurtOther" || m.Name == "HurtRPC") && m.GetParameters().Length >= 1 && m.GetParameters()[0].ParameterType == typeof(int))
                    .OrderBy(m => m.GetParameters().Length).ToArray();

                _enemyDeathMethod = _enemyHealthType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == "Death" || m.Name == "DeathRPC" || m.Name == "Kill");

                // Falls back to any int field whose name contains "health" but not "max".
                _enemyHealthField = AccessTools.Field(_enemyHealthType, "health")
                    ?? _enemyHealthType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        .FirstOrDefault(f => f.Name.ToLowerInvariant().Contains("health") && !f.Name.ToLowerInvariant().Contains("max") && f.FieldType == typeof(int));
            }

            if (_navMeshAgentType != null)
            {
                // NavMeshAgent is also resolved by name, so setting destinations goes through the
                // same reflection path as the game types.
                _navSetDestinationMethod = AccessTools.Method(_navMeshAgentType, "SetDestination", new Type[] { typeof(Vector3) });
                _navIsOnNavMeshProp = AccessTools.Property(_navMeshAgentType, "isOnNavMesh");
            }

            if (_valuableObjectType != null)
            {
                _valuableDollarCurrentField = AccessTools.Field(_valuableObjectType, "dollarValueCurrent");
                // Setter that takes one float. PartiallyDamageValuableObject prefers it and only
                // writes the dollar field directly when it is missing.
                _valuableDollarSetMethod = _valuableObjectType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == "DollarValueSet" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(float));
            }

            if (_impactDetectorType != null)
            {
                _impactBreakMethod = _impactDetectorType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(m => m.Name == "Break");
                _impactDestroyMethod = _impactDetectorType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == "DestroyObject" || m.Name == "DestroyObjectRPC");
            }

            // PhysGrabObject is referenced directly, but these fields are private, so they are
            // read by name.
            _playerGrabbingField = AccessTools.Field(typeof(PhysGrabObject), "playerGrabbing");
            _grabDisableField = AccessTools.Field(typeof(PhysGrabObject), "grabDisable");

            if (_grabberType != null)
            {
                _grabberAvatarField = AccessTools.Field(_grabberType, "playerAvatar");
                _grabberIsLocalField = AccessTools.Field(_grabberType, "isLocal");
                _grabberInstanceField = AccessTools.Field(_grabberType, "instance");
                // The grabber's held object is found as its first field of type PhysGrabObject.
                // CanLocalPlayerInteractWithCat compares it to this cat.
                _grabberGrabbedObjectField = _grabberType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(f => f.FieldType == typeof(PhysGrabObject));
            }

            if (_playerAvatarType != null)
            {
                _playerNameField = AccessTools.Field(_playerAvatarType, "playerName");
                _playerAvatarInstanceField = AccessTools.Field(_playerAvatarType, "instance");
            }

            if (_playerHealthType != null)
            {
                // Tries "health", then "currentHealth", then any int field with "health" in its
                // name that contains neither "max" nor "prev".
                _playerHealthField = AccessTools.Field(_playerHealthType, "health")
                    ?? AccessTools.Field(_playerHealthType, "currentHealth")
                    ?? _playerHealthType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        .FirstOrDefault(f => f.FieldType == typeof(int) && f.Name.IndexOf("health", StringComparison.OrdinalIgnoreCase) >= 0 && f.Name.IndexOf("max", StringComparison.OrdinalIgnoreCase) < 0 && f.Name.IndexOf("prev", StringComparison.OrdinalIgnoreCase) < 0);

                // Picks the Heal overload with an int first parameter and the fewest parameters.
                _playerHealMethod = _playerHealthType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(m => m.Name == "Heal" && m.GetParameters().Length >= 1 && m.GetParameters()[0].ParameterType == typeof(int))
                    .OrderBy(m => m.GetParameters().Length).FirstOrDefault();
            }
        }

        /// <summary>
        /// Shared static cache: however many cats call it, the scene is searched at most once per
        /// 0.45 s window. Entries destroyed since the last refresh can still be present, so callers
        /// check them for null and active state.
        /// </summary>
        private static Component[] GetCachedEnemies()
        {
            if (_enemyType == null) return Array.Empty<Component>();
            if (Time.unscaledTime >= _nextEnemyCacheTime)
            {
                _nextEnemyCacheTime = Time.unscaledTime + 0.45f;
                _cachedSceneEnemies = UnityEngine.Object.FindObjectsOfType(_enemyType)
                    .OfType<Component>()
                    .Where(e => e != null)
                    .ToArray();
            }
            return _cachedSceneEnemies;
        }

        /// <summary>
        /// Returns the local avatar's position, else the main camera's, else the world origin. It
        /// calls InitReflection itself because it is static and public.
        /// </summary>
        public static Vector3 GetLocalSpeakerPosition()
        {
            InitReflection();
            if (_playerAvatarInstanceField != null)
            {
                var local = _playerAvatarInstanceField.GetValue(null) as Component;
                if (local != null) return local.transform.position;
            }
            if (Camera.main != null) return Camera.main.transform.position;
            return Vector3.zero;
        }

        /// <summary>
        /// Offline, or without a PhotonView, the local copy always simulates. In a room it
        /// simulates when Photon says this client owns the view, or during the 1.5 s lock after
        /// ClaimLocalOwnership, which covers the delay before an ownership transfer arrives.
        /// </summary>
        private bool HasSimulationAuthority()
        {
            if (!PhotonNetwork.InRoom || _photonView == null) return true;
            return _photonView.IsMine || Time.unscaledTime < _localAuthorityLockUntil;
        }

        /// <summary>
        /// Opens a 1.5 s window in which this client acts as authority and ignores stale room
        /// state, and asks Photon for ownership when another client holds it.
        /// </summary>
        private void ClaimLocalOwnership()
        {
            _localAuthorityLockUntil = Time.unscaledTime + 1.5f;
            if (PhotonNetwork.InRoom && _photonView != null && !_photonView.IsMine)
            {
                // Awake sets OwnershipTransfer to Takeover, so this request does not wait for the
                // current owner to agree.
                _photonView.TransferOwnership(PhotonNetwork.LocalPlayer);
            }
        }

        /// <summary>
        /// Decides whether an E press is aimed at this cat. It returns true when the local grabber
        /// holds it, when any listed grabber is local by its isLocal flag or owned PhotonView, when
        /// it is grabbed while offline, or when a 0.25 m sphere cast from the main camera hits the
        /// cat within 3 m, triggers included.
        /// </summary>
        private bool CanLocalPlayerInteractWithCat()
        {
            InitReflection();
            if (_grabberInstanceField != null && _grabberGrabbedObjectField != null)
            {
                var localGrabber = _grabberInstanceField.GetValue(null);
                if (localGrabber != null)
                {
                    var grabbedObj = _grabberGrabbedObjectField.GetValue(localGrabber) as PhysGrabObject;
                    if (grabbedObj != null && grabbedObj == _physGrab) return true;
                }
            }

            if (_physGrab != null && _playerGrabbingField != null)
            {
                var grabbers = _playerGrabbingField.GetValue(_physGrab) as IList;
                if (grabbers != null)
                {
                    foreach (var gObj in grabbers)
                    {
                        var gComp = gObj as Component;
                        if (gComp == null) continue;
                        bool isLocal = false;
                        if (_grabberIsLocalField != null)
                        {
                            var localVal = _grabberIsLocalField.GetValue(gComp);
                            if (localVal is bool localBool) isLocal = localBool;
                        }
                        if (isLocal) return true;
                        var pv = gComp.GetComponentInParent<PhotonView>();
                        if (pv != null && pv.IsMine) return true;
                    }
                }
            }

            if (!PhotonNetwork.InRoom && _physGrab != null && _physGrab.grabbed)
            {
                return true;
            }

            var cam = Camera.main;
            if (cam != null && Physics.SphereCast(cam.transform.position, 0.25f, cam.transform.forward, out RaycastHit hit, 3.0f, -1, QueryTriggerInteraction.Collide))
            {
                if (hit.transform == transform || hit.transform.IsChildOf(transform)) return true;
            }
            return false;
        }

        /// <summary>
        /// Counts as held when the grabbed flag is set or the reflected grabber list has at least
        /// one entry.
        /// </summary>
        private bool IsPhysObjectGrabbed(PhysGrabObject phys)
        {
            if (phys == null) return false;
            if (phys.grabbed) return true;
            if (_playerGrabbingField != null)
            {
                var grabbers = _playerGrabbingField.GetValue(phys) as IList;
                if (grabbers != null && grabbers.Count > 0) return true;
            }
            return false;
        }

        private bool IsGrabbedByAnyone()
        {
            return IsPhysObjectGrabbed(_physGrab);
        }

        #endregion

        #region Unity Lifecycle (Awake, Start, Init)

        private void OnEnable()
        {
            if (!ActiveCats.Contains(this)) ActiveCats.Add(this);
        }

        /// <summary>
        /// Clears this cat's registrations with CatAggroManager and silences the music, so a
        /// disabled cat leaves no aggro or music behind.
        /// </summary>
        private void OnDisable()
        {
            ActiveCats.Remove(this);
            CatAggroManager.ClearAggroForCat(this);
            StopBattleMusicImmediate();
        }

        /// <summary>
        /// Order matters here. Reflection comes first because the later steps use its handles,
        /// visualRoot is resolved before the renderers are cached, and breed detection runs before
        /// HP is filled. The battle AudioSource is created before SetImpactBreakThreshold so that
        /// muting can skip it.
        /// </summary>
        private void Awake()
        {
            InitReflection();
            Plugin.EnsurePersistentVoiceListener();

            if (visualRoot == null)
            {
                var child = transform.Find("OrangeCatVisual");
                visualRoot = child != null ? child : transform;
            }

            _itemAttributes = GetComponent<ItemAttributes>();
            _physGrab = GetComponent<PhysGrabObject>();
            _photonView = GetComponent<PhotonView>();
            _rb = GetComponent<Rigidbody>();
            _skinnedRenderers = visualRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            _animator = visualRoot.GetComponentInChildren<Animator>(true);
            _legacyAnimation = visualRoot.GetComponentInChildren<Animation>(true);

            // A detected variant configures the breed. Otherwise the serialized Breed and its
            // default stats stay, and ApplyCatItemAttributes is called either way, with the
            // variant or null.
            var variant = OrangeCatShopPatch.DetectVariantFromObject(gameObject);
            if (variant != null)
            {
                ApplyBreedConfiguration(variant.Breed);
            }
            OrangeCatShopPatch.ApplyCatItemAttributes(gameObject, variant);

            // The whole hierarchy goes on the grab-object layer, which _navMask below then removes
            // from the cat's own casts.
            int pgLayer = LayerMask.NameToLayer("PhysGrabObject");
            if (pgLayer >= 0) OrangeCatShopPatch.SetLayerRecursively(gameObject, pgLayer);

            if (_photonView != null) _photonView.OwnershipTransfer = OwnershipOption.Takeover;

            // Makes sure the item can be grabbed: component enabled, body non-kinematic and
            // linked, and the private grabDisable flag cleared. Update clears grabDisable again
            // every frame.
            if (_physGrab != null)
            {
                _physGrab.enabled = true;
                if (_rb != null)
                {
                    _rb.isKinematic = false;
                    _physGrab.rb = _rb;
                }
                if (_grabDisableField != null) _grabDisableField.SetValue(_physGrab, false);
            }

            // Grab colliders are forced solid, so the cat collides with the world instead of
            // passing through it as a trigger.
            var cols = GetComponentsInChildren<PhysGrabObjectCollider>(true);
            foreach (var c in cols)
            {
                c.enabled = true;
                var boxCol = c.GetComponent<BoxCollider>();
                if (boxCol != null)
                {
                    boxCol.enabled = true;
                    boxCol.isTrigger = false;
                }
            }

            _defaultVisualPos = visualRoot.localPosition;
            _defaultVisualRot = visualRoot.localRotation;

            // Starts from all layers and clears the bits for grab objects, players and
            // ignore-raycast. Ground, wall and sight casts then do not hit the cat itself, carried
            // props or players.
            int pLayer = LayerMask.NameToLayer("Player");
            int ignoreRay = LayerMask.NameToLayer("Ignore Raycast");
            _navMask = -1;
            if (pgLayer >= 0) _navMask &= ~(1 << pgLayer);
            if (pLayer >= 0) _navMask &= ~(1 << pLayer);
            if (ignoreRay >= 0) _navMask &= ~(1 << ignoreRay);

            // Fills HP again after any breed configuration above, so a cat always wakes at full
            // health.
            currentHp = MaxHp;
            _lastStuckCheckPos = transform.position;

            SetupBattleAudioSource();
            // A very large threshold keeps ordinary impacts from breaking the cat. BreakAndKillCat
            // lowers it to 0.01 when the cat dies.
            SetImpactBreakThreshold(99999f, true);
            PickNewWanderOffset();
            CreateWorldHpBar();
            ApplyBuiltInPose(1f);
        }

        /// <summary>
        /// Writes the value into the named threshold field and also into every float field of the
        /// impact detector whose lowercased name contains "impact", "threshold" or "fragil". With
        /// muteExtraAudio set, it also clears all child particle systems and mutes every child
        /// AudioSource except the battle one.
        /// </summary>
        private void SetImpactBreakThreshold(float thresholdValue, bool muteExtraAudio)
        {
            if (_impactDetectorType != null)
            {
                var detector = GetComponentInChildren(_impactDetectorType, true);
                if (detector != null)
                {
                    var field = AccessTools.Field(_impactDetectorType, "minImpactForce") ?? AccessTools.Field(_impactDetectorType, "impactForceThreshold");
                    if (field != null && field.FieldType == typeof(float))
                    {
                        field.SetValue(detector, thresholdValue);
                    }
                    var floatFields = _impactDetectorType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    foreach (var ff in floatFields)
                    {
                        if (ff.FieldType == typeof(float))
                        {
                            string fName = ff.Name.ToLowerInvariant();
                            if (fName.Contains("impact") || fName.Contains("threshold") || fName.Contains("fragil"))
                            {
                                ff.SetValue(detector, thresholdValue);
                            }
                        }
                    }
                }
            }

            if (muteExtraAudio)
            {
                var particleSystems = GetComponentsInChildren<ParticleSystem>(true);
                foreach (var ps in particleSystems)
                {
                    if (ps != null) ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
                var audioSources = GetComponentsInChildren<AudioSource>(true);
                foreach (var audio in audioSources)
                {
                    if (audio != null && audio != _battleAudioSource) audio.mute = true;
                }
            }
        }

        /// <summary>
        /// Repeats the variant detection and item setup of Awake, now that other components have
        /// run their Awake. It then restores the mass, applies the current pose, starts the audio
        /// load, attaches the battle clip if it is ready and applies any room state already stored.
        /// </summary>
        private void Start()
        {
            var variant = OrangeCatShopPatch.DetectVariantFromObject(gameObject);
            if (variant != null)
            {
                ApplyBreedConfiguration(variant.Breed);
            }
            OrangeCatShopPatch.ApplyCatItemAttributes(gameObject, variant);
            ApplyLiftableWeight();
            ApplyBuiltInPose(_isSitting ? 1f : 0f);
            Plugin.StartAudioLoadIfNeeded();
            if (Plugin.HardstyleClip != null) AttachBattleClip(Plugin.HardstyleClip);
            PollRoomPropertiesSync();
        }

        /// <summary>
        /// Ignores anything that is not a player avatar. For a valid avatar it records the
        /// component, its transform, its PhotonView ID and a non-blank name as the new owner.
        /// </summary>
        private void BindOwnerAvatar(Component avatarComp)
        {
            if (avatarComp == null || _playerAvatarType == null || !_playerAvatarType.IsInstanceOfType(avatarComp)) return;
            _ownerAvatarComp = avatarComp;
            _targetPlayer = avatarComp.transform;

            var pv = avatarComp.GetComponentInParent<PhotonView>();
            if (pv != null) _ownerViewId = pv.ViewID;
            string reliableName = ExtractPlayerName(avatarComp);
            if (!string.IsNullOrWhiteSpace(reliableName)) SetOwnerName(reliableName);
        }

        /// <summary>
        /// Whoever currently grabs the cat becomes the owner: the first entry of the grabber list
        /// supplies the avatar, from the grabber's avatar field or from its parents. Only when
        /// forceAssignLocalIfNone is set and no active owner avatar exists does it fall back to the
        /// local avatar, and finally to the main camera plus the Photon nickname.
        /// </summary>
        private void UpdateOwnerFromInteractingPlayer(bool forceAssignLocalIfNone)
        {
            Component avatarToBind = null;
            if (_physGrab != null && _playerGrabbingField != null)
            {
                var grabbers = _playerGrabbingField.GetValue(_physGrab) as IList;
                if (grabbers != null && grabbers.Count > 0)
                {
                    var grabberComp = grabbers[0] as Component;
                    if (grabberComp != null)
                    {
                        if (_grabberAvatarField != null) avatarToBind = _grabberAvatarField.GetValue(grabberComp) as Component;
                        if (avatarToBind == null && _playerAvatarType != null) avatarToBind = grabberComp.GetComponentInParent(_playerAvatarType);
                    }
                }
            }

            if (avatarToBind != null)
            {
                BindOwnerAvatar(avatarToBind);
                return;
            }

            if (!forceAssignLocalIfNone) return;
            if (_ownerAvatarComp != null && _ownerAvatarComp.gameObject.activeInHierarchy) return;

            if (_playerAvatarInstanceField != null) avatarToBind = _playerAvatarInstanceField.GetValue(null) as Component;
            if (avatarToBind != null)
            {
                BindOwnerAvatar(avatarToBind);
                return;
            }

            // The camera fallback is used only when no owner transform exists at all, so it never
            // replaces a real target.
            if (_targetPlayer == null && Camera.main != null)
            {
                _targetPlayer = Camera.main.transform;
                if (!string.IsNullOrWhiteSpace(PhotonNetwork.NickName)) SetOwnerName(PhotonNetwork.NickName);
            }
        }

        /// <summary>
        /// Returns the owner avatar if it is still active. Otherwise it clears _ownerAvatarComp and
        /// returns the local avatar instance, or the first avatar found in the scene, or null.
        /// </summary>
        private Component GetAnyValidPlayerAvatar()
        {
            if (_playerAvatarType == null) return null;
            if (_ownerAvatarComp != null && _ownerAvatarComp.gameObject.activeInHierarchy && _playerAvatarType.IsInstanceOfType(_ownerAvatarComp))
            {
                return _ownerAvatarComp;
            }
            _ownerAvatarComp = null;
            if (_playerAvatarInstanceField != null)
            {
                var v = _playerAvatarInstanceField.GetValue(null) as Component;
                if (v != null && _playerAvatarType.IsInstanceOfType(v)) return v;
            }
            var comp = UnityEngine.Object.FindObjectOfType(_playerAvatarType) as Component;
            if (comp != null && _playerAvatarType.IsInstanceOfType(comp)) return comp;
            return null;
        }

        /// <summary>
        /// Prefers the avatar's playerName field, then the nickname of the Photon player owning its
        /// view, and lastly the local nickname. The first two results are trimmed.
        /// </summary>
        private static string ExtractPlayerName(Component avatarComp)
        {
            if (avatarComp == null) return string.Empty;
            if (_playerNameField != null)
            {
                var value = _playerNameField.GetValue(avatarComp) as string;
                if (value != null && !string.IsNullOrWhiteSpace(value)) return value.Trim();
            }
            var pv = avatarComp.GetComponentInParent<PhotonView>();
            if (pv != null && pv.Owner != null && !string.IsNullOrWhiteSpace(pv.Owner.NickName)) return pv.Owner.NickName.Trim();
            return PhotonNetwork.NickName ?? string.Empty;
        }

        /// <summary>
        /// Blank or unchanged names are ignored. A new name also shows the name label above the HP
        /// bar, which starts hidden.
        /// </summary>
        private void SetOwnerName(string newName)
        {
            if (string.IsNullOrWhiteSpace(newName) || _ownerName == newName) return;
            _ownerName = newName;
            if (_ownerNameText != null)
            {
                _ownerNameText.text = _ownerName;
                _ownerNameText.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// The authority's music decision: the cat must be standing, not held, at or above the flee
        /// threshold, not shooed, and spin attacking an active enemy. It becomes field 7 of the
        /// payload.
        /// </summary>
        private bool IsBattleMusicCurrentlyNeeded()
        {
            if (_isSitting || IsGrabbedByAnyone()) return false;
            if (currentHp < FleeHpThreshold || _shooFleeTimer > 0f) return false;
            return _isSpinAttacking && _nearestEnemy != null && _nearestEnemy.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Builds the ten-field payload
        /// sitting|name|ownerViewId|roundedHp|spinning|valuable|shooSeq|music|autoHealSit|breed.
        /// For example, a standing, spinning cat at 187.6 HP sends
        /// "0|name|id|188|1|0|seq|1|0|breed". Pipes in the name become spaces so the split stays
        /// aligned. SetCustomProperties is found and invoked by reflection, and any exception is
        /// swallowed.
        /// </summary>
        private void BroadcastCatStateToRoom()
        {
            if (!PhotonNetwork.InRoom || _photonView == null || PhotonNetwork.CurrentRoom == null) return;

            try
            {
                if (_ownerAvatarComp != null)
                {
                    var pv = _ownerAvatarComp.GetComponentInParent<PhotonView>();
                    if (pv != null) _ownerViewId = pv.ViewID;
                }

                bool music = IsBattleMusicCurrentlyNeeded();
                string safeName = (_ownerName ?? string.Empty).Replace("|", " ");
                string payload = $"{(_isSitting ? 1 : 0)}|{safeName}|{_ownerViewId}|{Mathf.RoundToInt(currentHp)}|{(_isSpinAttacking ? 1 : 0)}|{(_isAttackingValuable ? 1 : 0)}|{_shooSequence}|{(music ? 1 : 0)}|{(_isAutoHealingSit ? 1 : 0)}|{(int)Breed}";

                // Stops the 0.65 s periodic call from rewriting the room property when nothing
                // changed.
                if (payload == _lastSentRoomState) return;
                _lastSentRoomState = payload;
                // Marks the payload as already applied, so when the room echoes it back
                // PollRoomPropertiesSync skips it.
                _lastAppliedRoomState = payload;

                string key = $"CatState_{_photonView.ViewID}";
                object room = PhotonNetwork.CurrentRoom;
                var setCustomPropsMethod = room.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name == "SetCustomProperties" && m.GetParameters().Length >= 1);

                if (setCustomPropsMethod != null)
                {
                    var dictParam = setCustomPropsMethod.GetParameters()[0];
                    // A new instance of whatever dictionary type the first parameter expects is
                    // filled with this single key, and the remaining parameters get their defaults
                    // or null.
                    var dictObj = Activator.CreateInstance(dictParam.ParameterType);
                    if (dictObj is IDictionary dict)
                    {
                        dict[key] = payload;
                        var paramsArr = setCustomPropsMethod.GetParameters();
                        var args = new object[paramsArr.Length];
                        args[0] = dict;
                        for (int i = 1; i < paramsArr.Length; i++) args[i] = paramsArr[i].HasDefaultValue ? paramsArr[i].DefaultValue : null;
                        setCustomPropsMethod.Invoke(room, args);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Applies another client's payload, once per distinct value. Breed, owner name and owner
        /// view are taken on every client. Shoo and state fields wait until the local authority
        /// lock has run out, and HP, sitting and attack flags are copied only where this client
        /// lacks authority. Payloads with fewer than seven fields are dropped, and fields 7 to 9
        /// are optional.
        /// </summary>
        private void PollRoomPropertiesSync()
        {
            if (!PhotonNetwork.InRoom || _photonView == null || PhotonNetwork.CurrentRoom == null) return;

            Room currentRoom = PhotonNetwork.CurrentRoom;
            var customProperties = AccessTools.Property(currentRoom.GetType(), "CustomProperties")?.GetValue(currentRoom) as IDictionary;
            if (customProperties == null) return;

            string key = $"CatState_{_photonView.ViewID}";
            if (!customProperties.Contains(key)) return;

            string payload = customProperties[key] as string;
            if (payload == null || payload == _lastAppliedRoomState) return;

            _lastAppliedRoomState = payload;
            string[] parts = payload.Split('|');
            if (parts.Length < 7) return;

            bool sitting = parts[0] == "1";
            string name = parts[1];
            int viewId;
            // A failed TryParse leaves 0, so a bad view ID or shoo counter is ignored by the
            // checks below, while a bad HP field reads as 0.
            int.TryParse(parts[2], out viewId);
            float remoteHp;
            float.TryParse(parts[3], out remoteHp);
            bool spin = parts[4] == "1";
            bool attackingValuable = parts[5] == "1";
            int shooSeq;
            int.TryParse(parts[6], out shooSeq);
            bool music = parts.Length >= 8 && parts[7] == "1";
            bool autoHealSit = parts.Length >= 9 && parts[8] == "1";

            if (parts.Length >= 10 && int.TryParse(parts[9], out int remoteBreedInt) && Enum.IsDefined(typeof(CatBreed), remoteBreedInt))
            {
                CatBreed remoteBreed = (CatBreed)remoteBreedInt;
                if (Breed != remoteBreed) ApplyBreedConfiguration(remoteBreed);
            }

            if (!string.IsNullOrWhiteSpace(name)) SetOwnerName(name);

            // Rebinds the owner only when the view ID changed and that PhotonView exists on this
            // client.
            if (viewId > 0 && viewId != _ownerViewId)
            {
                var pv = PhotonView.Find(viewId);
                if (pv != null)
                {
                    _ownerViewId = viewId;
                    _targetPlayer = pv.transform;
                    if (_playerAvatarType != null) _ownerAvatarComp = pv.GetComponentInChildren(_playerAvatarType, true) ?? pv.GetComponentInParent(_playerAvatarType);
                }
            }

            // During the lock after a local toggle or shoo, an older payload from the previous
            // owner must not undo the local change.
            if (Time.unscaledTime < _localAuthorityLockUntil) return;

            // A larger counter means another client shooed the cat. The scare position is not
            // sent, so the owner's position, or a point just behind the cat, stands in as the
            // origin of the flee.
            if (shooSeq > _shooSequence)
            {
                _shooSequence = shooSeq;
                _shooFleeTimer = ShooFleeDuration;
                _shooScareOrigin = _targetPlayer != null ? _targetPlayer.position : transform.position - transform.forward;
                _shooTargetPoint = FindOpenFleeDestination(_shooScareOrigin);
                StopBattleMusicImmediate();
            }

            // Non-authority copies mirror the authority. A mirrored HP of 0 or less breaks this
            // copy as well.
            if (!HasSimulationAuthority())
            {
                _isSitting = sitting;
                _isAutoHealingSit = autoHealSit;
                currentHp = remoteHp;
                _isSpinAttacking = spin;
                _isAttackingValuable = attackingValuable;
                _netBattleMusicPlaying = music;

                if (_isSitting || !_netBattleMusicPlaying) StopBattleMusicImmediate();
                if (currentHp <= 0f && !_isBrokenDead) BreakAndKillCat();
            }
        }

        /// <summary>
        /// Creates the looping battle AudioSource once: it starts silent, is 75 percent spatial and
        /// fades linearly between 4 m and 24 m.
        /// </summary>
        private void SetupBattleAudioSource()
        {
            if (_battleAudioSource != null) return;
            _battleAudioSource = gameObject.AddComponent<AudioSource>();
            _battleAudioSource.playOnAwake = false;
            _battleAudioSource.loop = true;
            _battleAudioSource.volume = 0f;
            _battleAudioSource.spatialBlend = 0.75f;
            _battleAudioSource.rolloffMode = AudioRolloffMode.Linear;
            _battleAudioSource.minDistance = 4f;
            _battleAudioSource.maxDistance = 24f;
            _battleAudioSource.dopplerLevel = 0f;
            if (Plugin.HardstyleClip != null) _battleAudioSource.clip = Plugin.HardstyleClip;
        }

        public void AttachBattleClip(AudioClip clip)
        {
            if (_battleAudioSource == null) SetupBattleAudioSource();
            if (_battleAudioSource != null && clip != null) _battleAudioSource.clip = clip;
        }

        private void StopBattleMusicImmediate()
        {
            _netBattleMusicPlaying = false;
            if (_battleAudioSource != null)
            {
                if (_battleAudioSource.isPlaying) _battleAudioSource.Stop();
                _battleAudioSource.volume = 0f;
            }
        }

        /// <summary>
        /// The authority decides from its own combat state and other clients follow the received
        /// flag. Sitting, being held, low HP or a running shoo stop the music at once on every
        /// client.
        /// </summary>
        private void UpdateBattleMusic()
        {
            if (_battleAudioSource == null) return;
            if (_battleAudioSource.clip == null && Plugin.HardstyleClip != null) _battleAudioSource.clip = Plugin.HardstyleClip;
            if (_battleAudioSource.clip == null) return;

            if (_isSitting || IsGrabbedByAnyone() || currentHp < FleeHpThreshold || _shooFleeTimer > 0f)
            {
                StopBattleMusicImmediate();
                return;
            }

            bool shouldPlay = HasSimulationAuthority()
                ? _isSpinAttacking && _nearestEnemy != null && _nearestEnemy.gameObject.activeInHierarchy
                : _netBattleMusicPlaying;

            if (shouldPlay)
            {
                if (!_battleAudioSource.isPlaying) _battleAudioSource.Play();
                _battleAudioSource.volume = MaxBattleAudioVolume;
            }
            else
            {
                if (_battleAudioSource.isPlaying)
                {
                    _battleAudioSource.Stop();
                    _battleAudioSource.volume = 0f;
                }
            }
        }

        /// <summary>
        /// Builds the bar from two quads whose colliders are removed at once so they do not block
        /// casts or grabs. The fill sits 0.225 to the right of a pivot placed at the bar's left
        /// edge, so scaling the pivot on X shortens the fill toward the left. At 50 percent HP the
        /// fill spans -0.225 to 0 inside the 0.48 wide background.
        /// </summary>
        private void CreateWorldHpBar()
        {
            if (_hpBarRoot != null) return;
            var unlitShader = Shader.Find("Sprites/Default");
            if (unlitShader == null) unlitShader = Shader.Find("Unlit/Color");

            var barRootObj = new GameObject("CatHpBarRoot");
            barRootObj.transform.SetParent(transform, false);
            barRootObj.transform.localPosition = new Vector3(0f, 0.48f, 0f);
            _hpBarRoot = barRootObj.transform;

            var nameObj = new GameObject("CatOwnerName");
            nameObj.transform.SetParent(_hpBarRoot, false);
            nameObj.transform.localPosition = new Vector3(0f, 0.042f, 0f);
            _ownerNameText = nameObj.AddComponent<TextMesh>();
            _ownerNameText.text = string.Empty;
            _ownerNameText.fontSize = 32;
            _ownerNameText.characterSize = 0.017f;
            _ownerNameText.anchor = TextAnchor.LowerCenter;
            _ownerNameText.alignment = TextAlignment.Center;
            _ownerNameText.fontStyle = FontStyle.Bold;
            _ownerNameText.color = new Color(1f, 0.96f, 0.85f, 0.95f);
            nameObj.SetActive(false);

            var bgObj = GameObject.CreatePrimitive(PrimitiveType.Quad);
            bgObj.name = "HpBarBg";
            UnityEngine.Object.DestroyImmediate(bgObj.GetComponent<Collider>());
            bgObj.transform.SetParent(_hpBarRoot, false);
            bgObj.transform.localPosition = Vector3.zero;
            bgObj.transform.localScale = new Vector3(0.48f, 0.058f, 1f);

            var bgRend = bgObj.GetComponent<MeshRenderer>();
            if (bgRend != null && unlitShader != null)
            {
                var bgMat = new Material(unlitShader);
                bgMat.color = new Color(0.08f, 0.08f, 0.08f, 0.85f);
                bgRend.material = bgMat;
            }

            var fillPivotObj = new GameObject("HpBarFillPivot");
            fillPivotObj.transform.SetParent(_hpBarRoot, false);
            // The small negative Z puts the fill just in front of the background so the two quads
            // do not flicker against each other.
            fillPivotObj.transform.localPosition = new Vector3(-0.225f, 0f, -0.005f);
            _hpBarFillPivot = fillPivotObj.transform;

            var fillObj = GameObject.CreatePrimitive(PrimitiveType.Quad);
            fillObj.name = "HpBarFill";
            UnityEngine.Object.DestroyImmediate(fillObj.GetComponent<Collider>());
            fillObj.transform.SetParent(_hpBarFillPivot, false);
            fillObj.transform.localPosition = new Vector3(0.225f, 0f, 0f);
            fillObj.transform.localScale = new Vector3(0.45f, 0.038f, 1f);

            _hpBarFillRenderer = fillObj.GetComponent<MeshRenderer>();
            if (_hpBarFillRenderer != null && unlitShader != null)
            {
                _hpBarFillMat = new Material(unlitShader);
                _hpBarFillMat.color = new Color(0.2f, 0.92f, 0.35f, 0.95f);
                _hpBarFillRenderer.material = _hpBarFillMat;
            }
        }

        /// <summary>
        /// Turns the bar so its forward points from the camera through the bar, which shows the
        /// quad's front face and readable text to the viewer. The fill scale is the HP fraction,
        /// kept at 0.001 or more. The colour is blue while sitting below full HP, red below the
        /// flee threshold and green otherwise.
        /// </summary>
        private void UpdateWorldHpBar()
        {
            if (_hpBarRoot == null) return;
            var cam = Camera.main;
            if (cam != null)
            {
                Vector3 dir = _hpBarRoot.position - cam.transform.position;
                _hpBarRoot.rotation = Quaternion.LookRotation(dir, Vector3.up);
            }

            float hpPercent = Mathf.Clamp01(currentHp / MaxHp);
            if (_hpBarFillPivot != null)
            {
                _hpBarFillPivot.localScale = new Vector3(Mathf.Max(0.001f, hpPercent), 1f, 1f);
            }

            if (_hpBarFillMat != null)
            {
                if (_isSitting && currentHp < MaxHp)
                {
                    _hpBarFillMat.color = new Color(0.25f, 0.8f, 1.0f, 0.95f);
                }
                else if (currentHp < FleeHpThreshold)
                {
                    _hpBarFillMat.color = new Color(1.0f, 0.25f, 0.12f, 0.95f);
                }
                else
                {
                    _hpBarFillMat.color = new Color(0.2f, 0.92f, 0.35f, 0.95f);
                }
            }
        }

        /// <summary>
        /// Gives a 2 kg body with moderate drag. FixedUpdate re-applies it whenever the mass is not
        /// about 2, which undoes outside changes.
        /// </summary>
        private void ApplyLiftableWeight()
        {
            if (_rb != null)
            {
                _rb.mass = 2.0f;
                _rb.drag = 0.8f;
                _rb.angularDrag = 2.5f;
            }
        }

        #endregion

        #region Movement, Navigation & Environment

        /// <summary>
        /// Keeps only the heading and removes tilt. If the cat is on its nose or back, so the
        /// flattened forward is nearly zero, its flattened up is used instead, and world forward is
        /// the last fallback.
        /// </summary>
        private Quaternion GetUprightRotation()
        {
            Vector3 flatFwd = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
            if (flatFwd.sqrMagnitude < 0.001f) flatFwd = Vector3.ProjectOnPlane(transform.up, Vector3.up);
            if (flatFwd.sqrMagnitude < 0.001f) flatFwd = Vector3.forward;
            return Quaternion.LookRotation(flatFwd.normalized, Vector3.up);
        }

        /// <summary>
        /// Casts a 0.14 m sphere down from 0.25 m above the pivot for 0.55 m. Surfaces steeper than
        /// 52 degrees count as ground but report a flat normal, so the cat does not tilt against
        /// walls.
        /// </summary>
        private void SampleGroundSurface()
        {
            RaycastHit hitInfo;
            if (Physics.SphereCast(transform.position + Vector3.up * 0.25f, 0.14f, Vector3.down, out hitInfo, 0.55f, _navMask, QueryTriggerInteraction.Ignore))
            {
                _isGrounded = true;
                _groundNormal = Vector3.Angle(hitInfo.normal, Vector3.up) <= 52f ? hitInfo.normal : Vector3.up;
            }
            else
            {
                _isGrounded = false;
                _groundNormal = Vector3.up;
            }
        }

        /// <summary>
        /// Builds a rotation whose up is the ground normal and whose forward is the wanted
        /// direction laid onto that slope. In the air it uses world up.
        /// </summary>
        private Quaternion GetSlopeAlignedRotation(Vector3 desiredForward)
        {
            Vector3 up = _isGrounded ? _groundNormal : Vector3.up;
            Vector3 alignedFwd = Vector3.ProjectOnPlane(desiredForward, up);
            if (alignedFwd.sqrMagnitude < 0.001f) alignedFwd = Vector3.ProjectOnPlane(transform.forward, up);
            if (alignedFwd.sqrMagnitude < 0.001f) alignedFwd = Vector3.forward;
            return Quaternion.LookRotation(alignedFwd.normalized, up);
        }

        /// <summary>
        /// In the air, vertical velocity is kept as it is. On the ground the move follows the
        /// slope: downhill the vertical speed is at least 1.2 m/s downward so the cat stays on the
        /// ground, and uphill it keeps whichever of the current and slope vertical speeds is
        /// larger. For example, on a 10 degree downhill at 2 m/s the slope gives -0.35, which is
        /// clamped to -1.2.
        /// </summary>
        private Vector3 ProjectMoveOntoSlope(Vector3 flatDir, float speed)
        {
            if (!_isGrounded) return new Vector3(flatDir.x * speed, _rb.velocity.y, flatDir.z * speed);
            Vector3 slopedDir = Vector3.ProjectOnPlane(flatDir, _groundNormal).normalized;
            float ySpeed = slopedDir.y * speed;
            if (slopedDir.y < -0.05f) ySpeed = Mathf.Min(ySpeed, -1.2f);
            else ySpeed = Mathf.Max(_rb.velocity.y, ySpeed);
            return new Vector3(slopedDir.x * speed, ySpeed, slopedDir.z * speed);
        }

        /// <summary>
        /// Only X and Z are eased, by a fraction of fixedDeltaTime times accel per step, which is
        /// 0.36 at a 0.02 s step with accel 18. Y is taken straight from targetVel, so callers pass
        /// the vertical speed they want.
        /// </summary>
        private void SmoothSetPlanarVelocity(Vector3 targetVel, float accel = 18f)
        {
            Vector3 oldVel = _rb.velocity;
            float pX = Mathf.Lerp(oldVel.x, targetVel.x, Time.fixedDeltaTime * accel);
            float pZ = Mathf.Lerp(oldVel.z, targetVel.z, Time.fixedDeltaTime * accel);
            _rb.velocity = new Vector3(pX, targetVel.y, pZ);
        }

        /// <summary>
        /// Hops onto a low step. The feet ray must hit a steep surface within 0.58 m, the knee ray
        /// at 0.52 m height must be clear for 0.68 m, and ground must exist ahead. The hop then
        /// sets 3.6 m/s upward, with a 0.95 s cooldown.
        /// </summary>
        private void TrySmartStepJump(Vector3 moveDir)
        {
            if (!_isGrounded || Time.time < _nextJumpAllowedTime || _unstuckBackoffTimer > 0f || _rb == null) return;

            Vector3 feetOrigin = transform.position + Vector3.up * 0.14f;
            Vector3 kneeOrigin = transform.position + Vector3.up * 0.52f;
            RaycastHit feetHit;

            if (Physics.Raycast(feetOrigin, moveDir, out feetHit, 0.58f, _navMask, QueryTriggerInteraction.Ignore))
            {
                bool cornerBlocked = Vector3.Angle(feetHit.normal, Vector3.up) > 58f;
                bool kneeBlocked = Physics.Raycast(kneeOrigin, moveDir, 0.68f, _navMask, QueryTriggerInteraction.Ignore);
                bool ledgeForward = HasGroundAhead(moveDir, 0.72f);

                if (cornerBlocked && !kneeBlocked && ledgeForward)
                {
                    _nextJumpAllowedTime = Time.time + 0.95f;
                    var v = _rb.velocity;
                    _rb.velocity = new Vector3(v.x, 3.6f, v.z);
                }
            }
        }

        /// <summary>
        /// Picks a random direction and a distance of 1.3 to 2.9 m, or 0.9 to 1.8 m for White cats,
        /// and keeps it for 2.2 to 4.2 seconds.
        /// </summary>
        private void PickNewWanderOffset()
        {
            float randAngle = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
            float dist = Breed == CatBreed.White ? UnityEngine.Random.Range(0.9f, 1.8f) : UnityEngine.Random.Range(1.3f, 2.9f);
            _wanderOffset = new Vector3(Mathf.Cos(randAngle) * dist, 0f, Mathf.Sin(randAngle) * dist);
            _nextWanderPickTime = Time.time + UnityEngine.Random.Range(2.2f, 4.2f);
        }

        /// <summary>
        /// Casts between points 0.35 m above both ends. Hits on the cat itself, on ignoreRoot or on
        /// any rigidbody count as clear, so only static geometry blocks sight.
        /// </summary>
        private bool HasLineOfSight(Vector3 targetWorldPos, Transform ignoreRoot = null)
        {
            Vector3 fromPos = transform.position + Vector3.up * 0.35f;
            Vector3 toPos = targetWorldPos + Vector3.up * 0.35f;
            RaycastHit hit;
            if (Physics.Linecast(fromPos, toPos, out hit, _navMask, QueryTriggerInteraction.Ignore))
            {
                if (hit.transform == transform || hit.transform.IsChildOf(transform)) return true;
                if (ignoreRoot != null)
                {
                    if (hit.transform == ignoreRoot || hit.transform.IsChildOf(ignoreRoot)) return true;
                }
                if (hit.rigidbody != null) return true;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Casts down 1.95 m from 0.65 m above a point ahead. The hit must be no more than 1.15 m
        /// below the cat's pivot, so a 1.3 m drop reads as no ground. A zero horizontal direction
        /// returns true.
        /// </summary>
        private bool HasGroundAhead(Vector3 flatDir, float checkDistance)
        {
            flatDir.y = 0f;
            if (flatDir.sqrMagnitude < 0.001f) return true;
            flatDir.Normalize();
            Vector3 aheadPt = transform.position + flatDir * checkDistance + Vector3.up * 0.65f;
            RaycastHit hitInfo;
            return Physics.Raycast(aheadPt, Vector3.down, out hitInfo, 1.95f, _navMask, QueryTriggerInteraction.Ignore) && hitInfo.point.y >= transform.position.y - 1.15f;
        }

        /// <summary>
        /// Scores 12 directions 30 degrees apart. Directions without ground are skipped, and the
        /// rest score 1.4 times their clear distance (at most 7.5 m, less 0.35) plus 2.8 times
        /// their alignment with the way away from the scare. A fully open path straight away scores
        /// 13.3, an open sideways path 10.5, and a path straight away blocked at 2 m only 5.1. The
        /// point returned lies 4.5 m out, shortened before an obstacle but never below 1 m.
        /// </summary>
        private Vector3 FindOpenFleeDestination(Vector3 scareOrigin)
        {
            Vector3 awayDir = (transform.position - scareOrigin);
            awayDir.y = 0f;
            if (awayDir.sqrMagnitude < 0.001f) awayDir = -transform.forward;
            awayDir.Normalize();

            Vector3 origin = transform.position + Vector3.up * 0.32f;
            float maxDist = MaxDistanceFromPlayerForInteractable;
            Vector3 bestDir = awayDir;
            float bestScore = -999f;

            // If no direction has ground ahead, bestDir stays the straight-away direction.
            for (int i = 0; i < 12; i++)
            {
                float angle = i * 30f;
                Vector3 cand = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
                if (!HasGroundAhead(cand, 0.9f)) continue;

                float clearDist = maxDist;
                RaycastHit hit;
                if (Physics.SphereCast(origin, 0.22f, cand, out hit, maxDist, _navMask, QueryTriggerInteraction.Ignore))
                    clearDist = Mathf.Max(0f, hit.distance - 0.35f);

                float awayDot = Vector3.Dot(cand, awayDir);
                float score = clearDist * 1.4f + awayDot * 2.8f;
                if (score > bestScore)
                {
                    bestScore = score;
                    bestDir = cand;
                }
            }

            float fleeDist = 4.5f;
            RaycastHit fleeHit;
            if (Physics.SphereCast(origin, 0.22f, bestDir, out fleeHit, fleeDist, _navMask, QueryTriggerInteraction.Ignore))
                fleeDist = Mathf.Max(1f, fleeHit.distance - 0.45f);
            return transform.position + bestDir * fleeDist;
        }

        /// <summary>
        /// Tries spots 1.25 m behind, right of, left of and in front of the owner, and takes the
        /// first where a ray from 0.8 m up finds ground within 2.2 m. If none do, it lands 0.35 m
        /// above the owner. Velocities, stuck timers and the furniture target are reset so no old
        /// movement continues after the jump.
        /// </summary>
        private void TeleportToOwnerSafely()
        {
            if (_targetPlayer == null) return;
            Vector3 playerPos = _targetPlayer.position;
            Vector3[] offsets = new Vector3[] { -_targetPlayer.forward * 1.25f, _targetPlayer.right * 1.25f, -_targetPlayer.right * 1.25f, _targetPlayer.forward * 1.25f };
            Vector3 bestPos = playerPos + Vector3.up * 0.35f;

            foreach (var off in offsets)
            {
                Vector3 candOrigin = playerPos + off + Vector3.up * 0.8f;
                RaycastHit hitInfo;
                if (Physics.Raycast(candOrigin, Vector3.down, out hitInfo, 2.2f, _navMask, QueryTriggerInteraction.Ignore))
                {
                    bestPos = hitInfo.point + Vector3.up * 0.15f;
                    break;
                }
            }

            if (_rb != null)
            {
                _rb.isKinematic = false;
                _rb.velocity = Vector3.zero;
                _rb.angularVelocity = Vector3.zero;
            }

            transform.position = bestPos;
            _stuckTimer = 0f;
            _farStuckTimer = 0f;
            _unstuckBackoffTimer = 0f;
            _targetInteractableRb = null;
            _targetHingeComp = null;
            _lastStuckCheckPos = bestPos;
            PickNewWanderOffset();
        }

        /// <summary>
        /// A valid target must be some other active, unopened, non-valuable rigidbody with a joint
        /// or a furniture keyword in its own, parent or root name. Keyword-only objects must be
        /// non-kinematic so a push can move them. It must also sit -0.35 to 1.65 m above the cat's
        /// pivot, lie within 7.5 m of the owner, and not already be open: a slider moved past 0.42
        /// m or a hinge turned past 65 degrees is rejected.
        /// </summary>
        private bool IsInteractableCandidate(Rigidbody rb, out Component hingeComp)
        {
            hingeComp = null;
            if (!CanOpenDoorsAndDrawers || rb == null || rb == _rb || !rb.gameObject.activeInHierarchy) return false;
            int id = rb.GetInstanceID();
            if (_openedInteractableIds.Contains(id)) return false;
            if (_valuableObjectType != null && rb.GetComponentInParent(_valuableObjectType) != null) return false;

            hingeComp = _hingeType != null ? rb.GetComponentInParent(_hingeType) : null;
            bool hasJoint = hingeComp != null || rb.GetComponent<HingeJoint>() != null || rb.GetComponent<ConfigurableJoint>() != null;

            string n = rb.gameObject.name;
            string pName = rb.transform.parent != null ? rb.transform.parent.name : string.Empty;
            string rName = rb.transform.root != null ? rb.transform.root.name : string.Empty;
            bool keywordMatch = ContainsAnyKeyword(n) || ContainsAnyKeyword(pName) || ContainsAnyKeyword(rName);

            if (!hasJoint && !keywordMatch) return false;
            if (!hasJoint && rb.isKinematic) return false;

            float vOffset = rb.worldCenterOfMass.y - transform.position.y;
            if (vOffset < -0.35f || vOffset > 1.65f) return false;
            if (_targetPlayer != null && Vector3.Distance(rb.worldCenterOfMass, _targetPlayer.position) > MaxDistanceFromPlayerForInteractable) return false;

            var cj = rb.GetComponent<ConfigurableJoint>();
            if (cj != null && cj.connectedBody != null)
            {
                float dist = (cj.connectedBody.transform.InverseTransformPoint(rb.position) - cj.connectedAnchor).magnitude;
                if (dist > 0.42f) return false;
            }

            var hj = rb.GetComponent<HingeJoint>();
            if (hj != null && Mathf.Abs(hj.angle) > 65f) return false;

            return true;
        }

        /// <summary>
        /// Case-insensitive substring match, so any name containing one of these words, or letters
        /// such as "lid" inside a longer word, counts.
        /// </summary>
        private static bool ContainsAnyKeyword(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            return text.IndexOf("Drawer", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Door", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Cabinet", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Cupboard", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Wardrobe", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Closet", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Chest", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Trunk", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Crate", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Lid", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Counter", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Desk", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Dresser", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("Locker", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns the nearest candidate within 9 m that can be seen, testing sight both at the
        /// cat's height above the collider centre and at the centre itself. It then picks
        /// _hingeOpenSign toward the hinge limit with more travel. With limits -90 to 0 and the
        /// angle at -2, the lower limit is 88 degrees away against 2, so the sign becomes -1.
        /// </summary>
        private Rigidbody FindNearbyClosedInteractable(out Component hingeComp, out Vector3 closedPos, out Quaternion closedRot)
        {
            hingeComp = null;
            closedPos = Vector3.zero;
            closedRot = Quaternion.identity;
            if (!CanOpenDoorsAndDrawers || _targetPlayer == null || IsShopScene()) return null;
            if (Vector3.Distance(transform.position, _targetPlayer.position) > MaxDistanceFromPlayerForInteractable) return null;

            Rigidbody best = null;
            Component bestHinge = null;
            float bestSqr = InteractableVisionRange * InteractableVisionRange;

            // All layers, triggers ignored, so only solid colliders are candidates.
            int count = Physics.OverlapSphereNonAlloc(transform.position, InteractableVisionRange, OverlapBuffer, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var col = OverlapBuffer[i];
                if (col == null) continue;
                if (col.transform.IsChildOf(transform)) continue;

                var rb = col.attachedRigidbody;
                Component hing;
                if (!IsInteractableCandidate(rb, out hing)) continue;

                Vector3 colCenter = col.bounds.center;
                float sqrDist = (colCenter - transform.position).sqrMagnitude;
                if (sqrDist >= bestSqr) continue;

                Vector3 fromPos = new Vector3(colCenter.x, transform.position.y + 0.35f, colCenter.z);
                if (HasLineOfSight(fromPos, rb.transform) || HasLineOfSight(colCenter, rb.transform))
                {
                    bestSqr = sqrDist;
                    best = rb;
                    bestHinge = hing;
                    closedPos = rb.position;
                    closedRot = rb.rotation;
                }
            }

            hingeComp = bestHinge;
            if (best != null)
            {
                var finalHj = best.GetComponent<HingeJoint>();
                if (finalHj != null && finalHj.useLimits)
                {
                    float dUpper = Mathf.Abs(finalHj.limits.max - finalHj.angle);
                    float dLower = Mathf.Abs(finalHj.limits.min - finalHj.angle);
                    _hingeOpenSign = dUpper >= dLower ? 1f : -1f;
                }
                else
                {
                    _hingeOpenSign = 1f;
                }
            }
            return best;
        }

        /// <summary>
        /// Prefers the active static instance. Otherwise it takes the first active avatar whose
        /// PhotonView is owned here, or any active avatar when offline.
        /// </summary>
        private Component FindLocalPlayerAvatar()
        {
            if (_playerAvatarInstanceField != null)
            {
                var avatarComp = _playerAvatarInstanceField.GetValue(null) as Component;
                if (avatarComp != null && avatarComp.gameObject.activeInHierarchy) return avatarComp;
            }
            if (_playerAvatarType != null)
            {
                var all = UnityEngine.Object.FindObjectsOfType(_playerAvatarType);
                foreach (var o in all)
                {
                    var c = o as Component;
                    if (c == null || !c.gameObject.activeInHierarchy) continue;
                    var pv = c.GetComponentInParent<PhotonView>();
                    if (!PhotonNetwork.InRoom || (pv != null && pv.IsMine)) return c;
                }
            }
            return null;
        }

        /// <summary>
        /// Heals only this client's own avatar, so each client tops up its own player near a
        /// sitting White cat. A cat whose object name contains "White" also qualifies. The
        /// reflected Heal call is tried first and checked by reading health back. If health is
        /// still short, the field is written directly and "HealRPC" goes to the other clients.
        /// </summary>
        private void HealNearbyPlayersIfWhiteCat()
        {
            if ((Breed != CatBreed.White && (gameObject.name.IndexOf("White", StringComparison.OrdinalIgnoreCase) < 0)) || !_isSitting || _isBrokenDead || _playerHealthType == null || _playerHealthField == null) return;
            if (Time.time < _nextWhiteCatHealTime) return;

            var avatarComp = FindLocalPlayerAvatar();
            if (avatarComp == null) return;

            Vector3 playerPos = avatarComp.transform.position;
            Vector3 neckCenter = playerPos + Vector3.up * 0.5f;
            // The nearer of the feet and a point 0.5 m up is used, so a player standing over the
            // cat still counts as in range.
            float catToPlayer = Mathf.Min(Vector3.Distance(transform.position, playerPos), Vector3.Distance(transform.position, neckCenter));
            if (catToPlayer > WhiteCatHealRadius) return;

            var healthComp = avatarComp.GetComponentInChildren(_playerHealthType, true) ?? avatarComp.GetComponentInParent(_playerHealthType);
            if (healthComp == null && avatarComp.transform.root != null) healthComp = avatarComp.transform.root.GetComponentInChildren(_playerHealthType, true);
            if (healthComp == null) return;

            object currentHpObj = _playerHealthField.GetValue(healthComp);
            if (!(currentHpObj is int currentHpInt)) return;

            if (currentHpInt <= 0 || currentHpInt >= WhiteCatHealMaxPlayerHp) return;

            int targetHp = Mathf.Min(WhiteCatHealMaxPlayerHp, currentHpInt + WhiteCatHealAmount);
            int healAmount = targetHp - currentHpInt;
            if (healAmount <= 0) return;

            // Set before the heal is tried, so even a failed attempt waits the full interval
            // before the next one.
            _nextWhiteCatHealTime = Time.time + WhiteCatHealInterval;

            if (_playerHealMethod != null)
            {
                try
                {
                    var pms = _playerHealMethod.GetParameters();
                    var args = new object[pms.Length];
                    args[0] = healAmount;
                    for (int i = 1; i < pms.Length; i++)
                    {
                        // Extra bool parameters are passed as true and any others get their
                        // defaults or null.
                        args[i] = pms[i].ParameterType == typeof(bool) ? true : (pms[i].HasDefaultValue ? pms[i].DefaultValue : null);
                    }
                    _playerHealMethod.Invoke(healthComp, args);
                    currentHpObj = _playerHealthField.GetValue(healthComp);
                    if (currentHpObj is int healedHpInt && healedHpInt >= targetHp) return;
                }
                catch { }
            }

            currentHpObj = _playerHealthField.GetValue(healthComp);
            if (currentHpObj is int newHpInt && newHpInt < targetHp)
            {
                _playerHealthField.SetValue(healthComp, targetHp);
                var pv = healthComp.GetComponentInParent<PhotonView>() ?? avatarComp.GetComponentInParent<PhotonView>();
                if (PhotonNetwork.InRoom && pv != null)
                {
                    try { pv.RPC("HealRPC", RpcTarget.Others, healAmount, true); } catch { }
                }
            }
        }

        /// <summary>
        /// Runs once. It clears every behaviour flag and registration, lowers the break threshold,
        /// unmutes child audio and then calls the detector's Break with synthetic force arguments.
        /// If the detector's destroy call succeeds the work ends there. Otherwise the Photon owner
        /// destroys the networked object, an offline game destroys it locally, and a non-owner in a
        /// room only deactivates its copy.
        /// </summary>
        private void BreakAndKillCat()
        {
            if (_isBrokenDead) return;
            _isBrokenDead = true;
            currentHp = 0f;
            _isSitting = true;
            _isAutoHealingSit = false;
            _hasLowHpFleeStartPos = false;
            _isSpinAttacking = false;
            _isAttackingValuable = false;
            _targetInteractableRb = null;
            _targetHingeComp = null;
            CatAggroManager.ClearAggroForCat(this);
            StopBattleMusicImmediate();
            SetImpactBreakThreshold(0.01f, false);

            var allAudios = GetComponentsInChildren<AudioSource>(true);
            foreach (var a in allAudios)
            {
                if (a != null && a != _battleAudioSource) a.mute = false;
            }

            Component impactComp = _impactDetectorType != null ? GetComponentInChildren(_impactDetectorType, true) : null;
            if (impactComp != null && _impactBreakMethod != null)
            {
                try
                {
                    var pms = _impactBreakMethod.GetParameters();
                    var args = new object[pms.Length];
                    for (int i = 0; i < pms.Length; i++)
                    {
                        if (pms[i].ParameterType == typeof(float)) args[i] = 100f;
                        else if (pms[i].ParameterType == typeof(Vector3)) args[i] = transform.position;
                        else if (pms[i].ParameterType == typeof(int)) args[i] = 10;
                        else if (pms[i].ParameterType == typeof(bool)) args[i] = true;
                        else args[i] = pms[i].HasDefaultValue ? pms[i].DefaultValue : null;
                    }
                    _impactBreakMethod.Invoke(impactComp, args);
                }
                catch { }
            }

            bool destroyedByDetector = false;
            if (impactComp != null && _impactDestroyMethod != null)
            {
                try
                {
                    var pms = _impactDestroyMethod.GetParameters();
                    var args = new object[pms.Length];
                    for (int i = 0; i < pms.Length; i++)
                    {
                        args[i] = pms[i].ParameterType == typeof(bool) ? true : (pms[i].HasDefaultValue ? pms[i].DefaultValue : null);
                    }
                    _impactDestroyMethod.Invoke(impactComp, args);
                    destroyedByDetector = true;
                }
                catch { }
            }
            // Only set when the destroy Invoke did not throw, so a failed detector destroy falls
            // through to the plain destroy below.
            if (destroyedByDetector) return;

            if (PhotonNetwork.InRoom && _photonView != null && _photonView.IsMine)
            {
                PhotonNetwork.Destroy(gameObject);
            }
            else if (!PhotonNetwork.InRoom)
            {
                UnityEngine.Object.Destroy(gameObject);
            }
            else
            {
                gameObject.SetActive(false);
            }
        }

        #endregion

        #region Live Tick & Logic (Update)

        /// <summary>
        /// Every client keeps the price pinned, applies the room state, keeps grabbing enabled,
        /// handles the E key and White-cat healing. Only the authority then runs death, low-HP
        /// cleanup, spin stamina, the valuable timer, regeneration, the auto-heal exit and the
        /// periodic broadcast. The music, HP bar, pose blend and visual offsets run everywhere
        /// afterwards.
        /// </summary>
        private void Update()
        {
            if (_isBrokenDead) return;
            if (_itemAttributes != null && _itemAttributes.value != OrangeCatShopPatch.CatShopPrice) _itemAttributes.value = OrangeCatShopPatch.CatShopPrice;

            PollRoomPropertiesSync();
            if (_physGrab != null && _grabDisableField != null) _grabDisableField.SetValue(_physGrab, false);

            // Being held drops the furniture target and any low-HP flee or auto-heal sit, and
            // hands ownership to whoever holds the cat.
            if (IsGrabbedByAnyone())
            {
                UpdateOwnerFromInteractingPlayer(false);
                _targetInteractableRb = null;
                _targetHingeComp = null;
                _isAutoHealingSit = false;
                _hasLowHpFleeStartPos = false;
            }

            if (Input.GetKeyDown(KeyCode.E) && CanLocalPlayerInteractWithCat())
            {
                TogglePose();
            }

            HealNearbyPlayersIfWhiteCat();

            if (HasSimulationAuthority())
            {
                if (currentHp <= 0f)
                {
                    // Broadcasts first so the payload with 0 HP reaches the other clients and
                    // their copies break too, because the object is destroyed next.
                    BroadcastCatStateToRoom();
                    BreakAndKillCat();
                    return;
                }

                if (currentHp < FleeHpThreshold)
                {
                    if (_isSpinAttacking || _isAttackingValuable)
                    {
                        _isSpinAttacking = false;
                        _isAttackingValuable = false;
                        _targetValuable = null;
                    }
                    _targetInteractableRb = null;
                    _targetHingeComp = null;
                    CatAggroManager.ClearAggroForCat(this);
                }
                else if (_isSpinAttacking)
                {
                    // Spin stamina builds while attacking. An Orange cat spins 4.5 s, then rests
                    // 3.5 s. The 1.5 times faster recovery below means 2 s of spinning is
                    // recovered in about 1.33 s.
                    _spinStaminaTimer += Time.deltaTime;
                    if (_spinStaminaTimer >= MaxContinuousSpinDuration)
                    {
                        _isSpinAttacking = false;
                        _spinStaminaTimer = 0f;
                        _exhaustedUntilTime = Time.time + ExhaustionRestDuration;
                    }
                    else if (_nearestEnemy == null || !_nearestEnemy.gameObject.activeInHierarchy || _isSitting || !CanEngageMonster(_nearestEnemy))
                    {
                        _isSpinAttacking = false;
                        _spinStaminaTimer = 0f;
                    }
                }
                else
                {
                    _spinStaminaTimer = Mathf.Max(0f, _spinStaminaTimer - Time.deltaTime * 1.5f);
                }

                if (_isAttackingValuable)
                {
                    _valuableAttackTimer -= Time.deltaTime;
                    if (_valuableAttackTimer <= 0f || _targetValuable == null || !_targetValuable.gameObject.activeInHierarchy || _isSitting)
                    {
                        FinishValuableAttack();
                    }
                }

                // Regen is per second scaled by frame time. For example, an Orange cat sitting at
                // 45 HP gains 3 per second and reaches the 70 HP auto-heal exit in about 8.3
                // seconds.
                if (currentHp < MaxHp)
                {
                    float regen = _isSitting ? SitHpRegenPerSec : WalkHpRegenPerSec;
                    currentHp = Mathf.Min(MaxHp, currentHp + regen * Time.deltaTime);
                }

                if (_isSitting && _isAutoHealingSit)
                {
                    if (_targetPlayer == null) UpdateOwnerFromInteractingPlayer(true);
                    float distToP = _targetPlayer != null ? Vector3.Distance(transform.position, _targetPlayer.position) : 0f;

                    if (_targetPlayer != null && distToP > AutoHealSitTeleportDistance)
                    {
                        _isSitting = false;
                        _isAutoHealingSit = false;
                        _hasLowHpFleeStartPos = false;
                        if (_rb != null)
                        {
                            _rb.isKinematic = false;
                            _rb.constraints = RigidbodyConstraints.None;
                        }
                        TeleportToOwnerSafely();
                        BroadcastCatStateToRoom();
                    }
                    else if (currentHp >= Mathf.Min(MaxHp, FleeHpThreshold + 25f))
                    {
                        _isSitting = false;
                        _isAutoHealingSit = false;
                        _hasLowHpFleeStartPos = false;
                        if (_rb != null)
                        {
                            _rb.isKinematic = false;
                            _rb.constraints = RigidbodyConstraints.None;
                        }
                        PickNewWanderOffset();
                        BroadcastCatStateToRoom();
                    }
                }

                if (PhotonNetwork.InRoom && _photonView != null && Time.time >= _nextNetSyncTime)
                {
                    _nextNetSyncTime = Time.time + 0.65f;
                    BroadcastCatStateToRoom();
                }
            }

            UpdateBattleMusic();
            UpdateWorldHpBar();

            // Spinning and valuable attacks also use the full sit pose. At 7 per second a full
            // blend takes about 0.14 s, and SmoothStep eases both ends.
            float targetBlend = (_isSitting || _isSpinAttacking || _isAttackingValuable) ? 1f : 0f;
            _sitBlend = Mathf.MoveTowards(_sitBlend, targetBlend, Time.deltaTime * 7f);
            float blend = Mathf.SmoothStep(0f, 1f, _sitBlend);
            ApplyBuiltInPose(blend);

            Vector3 posOff = _defaultVisualPos;
            Quaternion rotOff = _defaultVisualRot;

            if (_isSpinAttacking || _isAttackingValuable)
            {
                // 1680 degrees per second is about 4.7 turns per second, with a bounce of up to
                // 0.06 m at 16 rad/s.
                _oiiaSpinAngle = (_oiiaSpinAngle + 1680f * Time.deltaTime) % 360f;
                float bounce = Mathf.Abs(Mathf.Sin(Time.time * 16f)) * 0.06f;
                posOff = posOff + new Vector3(0f, bounce, 0f);
                rotOff = rotOff * Quaternion.Euler(0f, _oiiaSpinAngle, 0f);
            }
            else if (!_isSitting)
            {
                _oiiaSpinAngle = 0f;
                // Above 0.25 m/s of horizontal speed the waddle is faster and larger (8.5 rad/s,
                // 11 degree roll, 0.025 m hop). Slower cats idle-sway at 3.2 rad/s, 4.5 degrees
                // and 0.008 m.
                float curSpd = _rb != null ? new Vector3(_rb.velocity.x, 0f, _rb.velocity.z).magnitude : 0f;
                float tFreq = curSpd > 0.25f ? 8.5f : 3.2f;
                float amp = curSpd > 0.25f ? 11f : 4.5f;
                _waddleTimer += Time.deltaTime * tFreq;
                float wobble = Mathf.Sin(_waddleTimer) * amp;
                float jump = Mathf.Abs(Mathf.Cos(_waddleTimer)) * (curSpd > 0.25f ? 0.025f : 0.008f);
                posOff = posOff + new Vector3(0f, jump, 0f);
                rotOff = rotOff * Quaternion.Euler(0f, 0f, wobble);
            }
            else
            {
                _oiiaSpinAngle = 0f;
            }

            if (visualRoot != null)
            {
                visualRoot.localPosition = posOff;
                visualRoot.localRotation = rotOff;
            }
        }

        /// <summary>
        /// Entry point for a shoo. Claiming ownership first makes the local flee the one that is
        /// simulated, and raising the counter before the broadcast makes every other client start
        /// its own flee when it reads the larger value.
        /// </summary>
        public void TriggerShooReaction(Vector3 scareFromPos)
        {
            ClaimLocalOwnership();
            _shooSequence++;
            ApplyShooLocal(scareFromPos);
            BroadcastCatStateToRoom();
        }

        /// <summary>
        /// Makes the cat stand, drops valuable and furniture targets, plans a flee point and throws
        /// the body toward it at 3.4 m/s times the speed multiplier with a 2.2 m/s upward hop.
        /// </summary>
        private void ApplyShooLocal(Vector3 scareFromPos)
        {
            _isSitting = false;
            _isAutoHealingSit = false;
            _hasLowHpFleeStartPos = false;
            _isAttackingValuable = false;
            _targetValuable = null;
            _targetInteractableRb = null;
            _targetHingeComp = null;
            _shooFleeTimer = ShooFleeDuration;
            _shooScareOrigin = scareFromPos;
            _shooTargetPoint = FindOpenFleeDestination(scareFromPos);
            _nextShooPathScanTime = Time.time + 0.45f;
            StopBattleMusicImmediate();

            if (_rb != null)
            {
                _rb.isKinematic = false;
                _rb.constraints = RigidbodyConstraints.None;
                Vector3 awayDirFlat = _shooTargetPoint - transform.position;
                awayDirFlat.y = 0f;
                if (awayDirFlat.sqrMagnitude < 0.001f) awayDirFlat = -transform.forward;
                awayDirFlat.Normalize();
                _rb.MoveRotation(Quaternion.LookRotation(awayDirFlat, Vector3.up));
                _rb.velocity = awayDirFlat * (3.4f * SpeedMultiplier) + Vector3.up * 2.2f;
            }
        }

        /// <summary>
        /// Stands the cat up and attacks the nearest valuable within 12 m that has a positive
        /// dollar value, even one already processed or out of sight.
        /// </summary>
        public void ForceAttackNearestValuableForTest()
        {
            UpdateOwnerFromInteractingPlayer(true);
            ClaimLocalOwnership();
            if (_isSitting)
            {
                _isSitting = false;
                _isAutoHealingSit = false;
                _hasLowHpFleeStartPos = false;
                if (_rb != null)
                {
                    _rb.isKinematic = false;
                    _rb.constraints = RigidbodyConstraints.None;
                }
            }
            Component val = FindValuableInRange(12f, true, false);
            if (val == null) return;
            StartValuableAttack(val);
            BroadcastCatStateToRoom();
        }

        #endregion

        #region Combat & Interactions

        /// <summary>
        /// Marks the valuable as processed at once, so the chance roll cannot select it again
        /// later.
        /// </summary>
        private void StartValuableAttack(Component valuable)
        {
            if (valuable == null) return;
            _processedValuableIds.Add(valuable.GetInstanceID());
            _targetValuable = valuable;
            _targetInteractableRb = null;
            _targetHingeComp = null;
            _isAttackingValuable = true;
            _valuableAttackTimer = ValuableAttackDuration;
            _valuableDamagedThisAttack = false;
        }

        /// <summary>
        /// If the cat never got close enough during the damage window, the valuable is damaged here
        /// anyway, so each finished attack damages its target once.
        /// </summary>
        private void FinishValuableAttack()
        {
            if (_targetValuable != null && !_valuableDamagedThisAttack) PartiallyDamageValuableObject(_targetValuable);
            if (_targetValuable != null) _processedValuableIds.Add(_targetValuable.GetInstanceID());
            _isAttackingValuable = false;
            _valuableAttackTimer = 0f;
            _targetValuable = null;
            _valuableDamagedThisAttack = false;
            PickNewWanderOffset();
            BroadcastCatStateToRoom();
        }

        /// <summary>
        /// Returns 0 when the value field is missing or not a float, which makes search and roll
        /// code skip the object.
        /// </summary>
        private float GetValuableDollarValue(Component valuable)
        {
            if (valuable == null || _valuableDollarCurrentField == null) return 0f;
            object valObj = _valuableDollarCurrentField.GetValue(valuable);
            if (valObj is float dollarValue) return dollarValue;
            return 0f;
        }

        /// <summary>
        /// Returns the closest valuable by transform distance within maxRange, triggers included.
        /// Passing ignoreProcessed as true allows valuables already handled, and requireLineOfSight
        /// adds the sight test.
        /// </summary>
        private Component FindValuableInRange(float maxRange, bool ignoreProcessed, bool requireLineOfSight)
        {
            if (_valuableObjectType == null) return null;
            Component closest = null;
            float closestSqr = maxRange * maxRange;

            int count = Physics.OverlapSphereNonAlloc(transform.position, maxRange, OverlapBuffer, ~0, QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; i++)
            {
                var col = OverlapBuffer[i];
                if (col == null) continue;
                var valComp = col.GetComponentInParent(_valuableObjectType);
                if (valComp == null || !valComp.gameObject.activeInHierarchy) continue;

                int id = valComp.GetInstanceID();
                if (!ignoreProcessed && _processedValuableIds.Contains(id)) continue;
                if (GetValuableDollarValue(valComp) <= 0f) continue;

                float sqrDist = (valComp.transform.position - transform.position).sqrMagnitude;
                if (sqrDist >= closestSqr) continue;

                if (requireLineOfSight && !HasLineOfSight(valComp.transform.position, valComp.transform)) continue;

                closestSqr = sqrDist;
                closest = valComp;
            }
            return closest;
        }

        /// <summary>
        /// Called every 0.6 s. Each unprocessed valuable within 7.5 m, in front of the cat within
        /// 75 degrees and in sight is marked processed before the roll, so it gets exactly one
        /// 1-in-N chance. The loop stops at the first success.
        /// </summary>
        private void TryRollChanceToAttackSeenValuable()
        {
            if (!CanScratchValuables || _valuableObjectType == null || IsShopScene()) return;

            int count = Physics.OverlapSphereNonAlloc(transform.position, MaxDistanceFromPlayerForInteractable, OverlapBuffer, ~0, QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; i++)
            {
                var col = OverlapBuffer[i];
                if (col == null) continue;
                var valComp = col.GetComponentInParent(_valuableObjectType);
                if (valComp == null || !valComp.gameObject.activeInHierarchy) continue;

                int id = valComp.GetInstanceID();
                if (_processedValuableIds.Contains(id)) continue;
                if (GetValuableDollarValue(valComp) <= 0f) continue;

                Vector3 toVal = valComp.transform.position - transform.position;
                Vector3 toValFlat = new Vector3(toVal.x, 0f, toVal.z);
                if (toValFlat.sqrMagnitude > 0.01f)
                {
                    if (Vector3.Angle(transform.forward, toValFlat.normalized) > 75f) continue;
                }

                if (!HasLineOfSight(valComp.transform.position, valComp.transform)) continue;

                _processedValuableIds.Add(id);
                if (UnityEngine.Random.Range(0, ValuableScratchChanceDenominator) == 0)
                {
                    StartValuableAttack(valComp);
                    return;
                }
            }
        }

        /// <summary>
        /// Keeps 60 to 75 percent of the dollar value, rounded and at least 1, so 200 with a ratio
        /// of 0.7 becomes 140. It then calls Break with small synthetic arguments and knocks a
        /// non-kinematic body away from the cat and upward.
        /// </summary>
        private void PartiallyDamageValuableObject(Component valuable)
        {
            if (valuable == null || _valuableDamagedThisAttack) return;
            _valuableDamagedThisAttack = true;

            GameObject go = valuable.gameObject;
            float currentDollarValue = GetValuableDollarValue(valuable);

            if (currentDollarValue > 0f)
            {
                float cutRatio = UnityEngine.Random.Range(0.6f, 0.75f);
                float newValue = Mathf.Max(1f, Mathf.Round(currentDollarValue * cutRatio));
                if (_valuableDollarSetMethod != null) _valuableDollarSetMethod.Invoke(valuable, new object[] { newValue });
                else if (_valuableDollarCurrentField != null) _valuableDollarCurrentField.SetValue(valuable, newValue);
            }

            Component impactComp = _impactDetectorType != null ? (go.GetComponentInChildren(_impactDetectorType, true) ?? go.GetComponentInParent(_impactDetectorType)) : null;
            if (impactComp != null && _impactBreakMethod != null)
            {
                var pms = _impactBreakMethod.GetParameters();
                var args = new object[pms.Length];
                for (int i = 0; i < pms.Length; i++)
                {
                    if (pms[i].ParameterType == typeof(float)) args[i] = 15f;
                    else if (pms[i].ParameterType == typeof(Vector3)) args[i] = go.transform.position;
                    else if (pms[i].ParameterType == typeof(int)) args[i] = 1;
                    else if (pms[i].ParameterType == typeof(bool)) args[i] = false;
                    else args[i] = pms[i].HasDefaultValue ? pms[i].DefaultValue : null;
                }
                _impactBreakMethod.Invoke(impactComp, args);
            }

            var rb = go.GetComponent<Rigidbody>();
            if (rb != null && !rb.isKinematic)
            {
                Vector3 dirAway = (go.transform.position - transform.position).normalized;
                if (dirAway.sqrMagnitude < 0.001f) dirAway = transform.forward;
                rb.AddForce(dirAway * 2.2f + Vector3.up * 1.4f, ForceMode.Impulse);
            }
        }

        /// <summary>
        /// Applies the pose three ways, depending on what the model has. Every blend shape gets the
        /// weight times 100. Animator clips: with two or more, clip 1 is sampled at time 0 from a
        /// weight of 0.5 and clip 0 below it, while a single clip is scrubbed by the weight. For
        /// legacy Animation the first state is treated as idle and the second as resting, and the
        /// chosen one is played, frozen at time 0 and sampled.
        /// </summary>
        private void ApplyBuiltInPose(float sitWeight)
        {
            if (_skinnedRenderers != null)
            {
                foreach (var skinned in _skinnedRenderers)
                {
                    if (skinned == null || skinned.sharedMesh == null) continue;
                    int bCount = skinned.sharedMesh.blendShapeCount;
                    for (int i = 0; i < bCount; i++)
                    {
                        skinned.SetBlendShapeWeight(i, sitWeight * 100f);
                    }
                }
            }

            if (_animator != null && _animator.runtimeAnimatorController != null)
            {
                var clips = _animator.runtimeAnimatorController.animationClips;
                if (clips != null && clips.Length >= 2)
                {
                    var targetClip = sitWeight >= 0.5f ? clips[1] : clips[0];
                    if (targetClip != null) targetClip.SampleAnimation(_animator.gameObject, 0f);
                }
                else if (clips != null && clips.Length == 1 && clips[0] != null)
                {
                    clips[0].SampleAnimation(_animator.gameObject, sitWeight * clips[0].length);
                }
            }

            if (_legacyAnimation != null)
            {
                AnimationState idleState = null;
                AnimationState restingState = null;
                int idx = 0;
                foreach (AnimationState state in _legacyAnimation)
                {
                    if (idx == 0) idleState = state;
                    else if (idx == 1) restingState = state;
                    idx++;
                }
                if (restingState != null && idleState != null)
                {
                    var target = sitWeight >= 0.5f ? restingState : idleState;
                    _legacyAnimation.Play(target.name);
                    target.time = 0f;
                    target.speed = 0f;
                    _legacyAnimation.Sample();
                }
            }
        }

        /// <summary>
        /// Uses the first child rigidbody's centre of mass, then the first enabled solid collider's
        /// bounds centre, then a point 0.6 m above the pivot.
        /// </summary>
        private Vector3 GetEnemyBodyCenter(Component enemyComp)
        {
            if (enemyComp == null) return transform.position;
            var rb = enemyComp.GetComponentInChildren<Rigidbody>(true);
            if (rb != null) return rb.worldCenterOfMass;
            var col = enemyComp.GetComponentsInChildren<Collider>(true).FirstOrDefault(c => c != null && c.enabled && !c.isTrigger);
            if (col != null) return col.bounds.center;
            return enemyComp.transform.position + Vector3.up * 0.6f;
        }

        /// <summary>
        /// Returns -1 when the health component, the field or an int value is missing.
        /// CanEngageMonster treats -1 as unknown rather than dead.
        /// </summary>
        private int GetEnemyCurrentHp(Component enemyComp)
        {
            if (enemyComp == null || _enemyHealthType == null || _enemyHealthField == null) return -1;
            var healthComp = enemyComp.GetComponentInChildren(_enemyHealthType, true) ?? enemyComp.GetComponentInParent(_enemyHealthType);
            if (healthComp == null) return -1;
            object hObj = _enemyHealthField.GetValue(healthComp);
            if (hObj is int hp) return hp;
            return -1;
        }

        /// <summary>
        /// Refuses inactive enemies, the rest period, enemies at exactly 0 HP, enemies whose damage
        /// cap is used up, enemies above the breed's HP limit, and, for White cats, enemies farther
        /// than the aggro range from the owner. An unknown HP of -1 passes the Black HP filter.
        /// </summary>
        private bool CanEngageMonster(Component enemyComp)
        {
            if (enemyComp == null || !enemyComp.gameObject.activeInHierarchy) return false;
            if (Time.time < _exhaustedUntilTime) return false;

            int enemyHp = GetEnemyCurrentHp(enemyComp);
            if (enemyHp == 0) return false;

            int enemyId = enemyComp.GetInstanceID();

            if (MaxCumulativeDamagePerEnemy > 0 && _damageDealtToEnemyMap.TryGetValue(enemyId, out int dealt))
            {
                if (dealt >= MaxCumulativeDamagePerEnemy) return false;
            }

            if (OnlyAttackEnemyBelowHp > 0 && enemyHp > OnlyAttackEnemyBelowHp) return false;

            if (Breed == CatBreed.White && _targetPlayer != null)
            {
                Vector3 enemyPos = GetEnemyBodyCenter(enemyComp);
                if (Vector3.Distance(_targetPlayer.position, enemyPos) > EnemyAggroDetectRange) return false;
            }
            return true;
        }

        /// <summary>
        /// Picks the closest enemy within range that can be engaged. The current target is kept
        /// without a sight check while its lost timer is under 1.2 s, so short occlusions do not
        /// make the cat switch targets.
        /// </summary>
        private Component FindNearestVisibleMonster(float maxRange)
        {
            if (_enemyType == null) return null;
            var all = GetCachedEnemies();
            Component best = null;
            float bestSqr = maxRange * maxRange;

            for (int i = 0; i < all.Length; i++)
            {
                var c = all[i];
                if (c == null || !c.gameObject.activeInHierarchy) continue;
                if (!CanEngageMonster(c)) continue;

                Vector3 epos = GetEnemyBodyCenter(c);
                float sqrD = (epos - transform.position).sqrMagnitude;
                if (sqrD >= bestSqr) continue;

                if (_nearestEnemy == c && _enemyLostTimer < 1.2f) { bestSqr = sqrD; best = c; continue; }
                if (HasLineOfSight(epos, c.transform)) { bestSqr = sqrD; best = c; }
            }
            return best;
        }

        /// <summary>
        /// Turns an enemy's attention to the cat. It registers aggro, writes the player avatar into
        /// the enemy's target field, calls its chase method and vision trigger, and forces
        /// idle-like states to Chase. It also turns the enemy toward the cat and points its
        /// NavMeshAgent at the cat. Most redirects need the cat to be spinning, the breed to be
        /// Black, or the enemy to be within 7.5 m (8.5 m for the state and turning).
        /// </summary>
        private void MakeMonsterReactToCat(Component enemyComp)
        {
            if (enemyComp == null || _isSitting || currentHp < FleeHpThreshold) return;

            Vector3 epos = GetEnemyBodyCenter(enemyComp);
            Vector3 toC = transform.position - epos;
            toC.y = 0f;
            float distFl = toC.magnitude;

            CatAggroManager.RegisterAggro(enemyComp, this, 3.5f);

            Component targetAvatarComp = GetAnyValidPlayerAvatar();
            if (targetAvatarComp != null && _playerAvatarType != null && _playerAvatarType.IsInstanceOfType(targetAvatarComp))
            {
                if (_enemyTargetPlayerField != null && _enemyTargetPlayerField.FieldType.IsInstanceOfType(targetAvatarComp))
                {
                    var curT = _enemyTargetPlayerField.GetValue(enemyComp);
                    // An enemy with no current target is always given one. An existing target is
                    // only replaced under the same conditions that gate the chase call below.
                    if (curT == null || _isSpinAttacking || Breed == CatBreed.Black || distFl < MaxDistanceFromPlayerForInteractable)
                    {
                        _enemyTargetPlayerField.SetValue(enemyComp, targetAvatarComp);
                    }
                }
                if (_enemySetChaseTargetMethod != null)
                {
                    if (_isSpinAttacking || Breed == CatBreed.Black || distFl < MaxDistanceFromPlayerForInteractable)
                    {
                        try { _enemySetChaseTargetMethod.Invoke(enemyComp, new object[] { targetAvatarComp }); } catch { }
                    }
                }
                if (_enemyVisionField != null && _visionTriggerMethod != null)
                {
                    try
                    {
                        object vObj = _enemyVisionField.GetValue(enemyComp);
                        var targetPV = targetAvatarComp.GetComponentInParent<PhotonView>();
                        if (vObj != null && targetPV != null)
                        {
                            var pms = _visionTriggerMethod.GetParameters();
                            var args = new object[pms.Length];
                            args[0] = targetPV.ViewID;
                            for (int p = 1; p < pms.Length; p++)
                            {
                                if (_playerAvatarType.IsAssignableFrom(pms[p].ParameterType)) args[p] = targetAvatarComp;
                                else if (pms[p].ParameterType == typeof(bool)) args[p] = false;
                                else args[p] = pms[p].HasDefaultValue ? pms[p].DefaultValue : null;
                            }
                            _visionTriggerMethod.Invoke(vObj, args);
                        }
                    }
                    catch { }
                }
            }

            if (_enemyCurrentStateField != null && _chaseStateEnumValue != null)
            {
                if (_isSpinAttacking || Breed == CatBreed.Black || distFl < 8.5f)
                {
                    string stName = _enemyCurrentStateField.GetValue(enemyComp)?.ToString() ?? string.Empty;
                    if (stName == "Idle" || stName == "Roam" || stName == "Spawn" || stName == "Leave")
                    {
                        _enemyCurrentStateField.SetValue(enemyComp, _chaseStateEnumValue);
                    }
                }
            }

            if (distFl > 0.1f)
            {
                if (_isSpinAttacking || distFl < 8.5f)
                {
                    Quaternion lookRot = Quaternion.LookRotation(toC.normalized, Vector3.up);
                    enemyComp.transform.rotation = Quaternion.Slerp(enemyComp.transform.rotation, lookRot, Time.fixedDeltaTime * 8f);
                }
            }

            if (distFl > 1.25f)
            {
                bool navSet = false;
                if (_navMeshAgentType != null && _navSetDestinationMethod != null)
                {
                    var navAgentComp = enemyComp.GetComponentInChildren(_navMeshAgentType, true);
                    if (navAgentComp != null)
                    {
                        if (_navIsOnNavMeshProp == null || (bool)_navIsOnNavMeshProp.GetValue(navAgentComp))
                        {
                            _navSetDestinationMethod.Invoke(navAgentComp, new object[] { transform.position });
                            navSet = true;
                        }
                    }
                }

                var eRb = enemyComp.GetComponentInChildren<Rigidbody>(true);
                if (eRb != null && !eRb.isKinematic)
                {
                    // The body is pushed toward the cat at 2.8 m/s when no agent destination was
                    // set, or when the agent leaves it nearly still, below about 0.6 m/s.
                    if (!navSet || eRb.velocity.sqrMagnitude < 0.35f)
                    {
                        Vector3 pDir = toC.normalized;
                        eRb.velocity = new Vector3(pDir.x * 2.8f, eRb.velocity.y, pDir.z * 2.8f);
                    }
                }
            }
        }

        /// <summary>
        /// Rolls integer damage from MinStrikeDamage to MaxStrikeDamage inclusive, since the int
        /// Random.Range excludes its upper bound, and clamps it to the remaining cap. With a cap of
        /// 50, 46 dealt and a roll of 7, it deals 4 and then ends the fight. The hurt overloads are
        /// tried in order until health drops. If none lowered it, the field is written directly,
        /// "HurtRPC" goes to all, and the death method runs at 0.
        /// </summary>
        private void ApplyStrikeDamageToMonster(Component enemyComp)
        {
            if (enemyComp == null) return;
            int enemyId = enemyComp.GetInstanceID();
            int dmg = UnityEngine.Random.Range(MinStrikeDamage, MaxStrikeDamage + 1);

            if (MaxCumulativeDamagePerEnemy > 0)
            {
                _damageDealtToEnemyMap.TryGetValue(enemyId, out int prevD);
                int remLimit = MaxCumulativeDamagePerEnemy - prevD;
                if (remLimit <= 0)
                {
                    _isSpinAttacking = false;
                    _nearestEnemy = null;
                    return;
                }
                dmg = Mathf.Min(dmg, remLimit);
                // Damage is recorded before it lands, so the cap counts the attempt even if no
                // hurt method succeeds.
                _damageDealtToEnemyMap[enemyId] = prevD + dmg;
            }

            Component healthComp = _enemyHealthType != null ? (enemyComp.GetComponentInChildren(_enemyHealthType, true) ?? enemyComp.GetComponentInParent(_enemyHealthType)) : null;
            if (healthComp == null) return;

            Vector3 strikeDir = (GetEnemyBodyCenter(enemyComp) - transform.position).normalized;
            if (strikeDir.sqrMagnitude < 0.001f) strikeDir = Vector3.forward;

            int beforeHp = _enemyHealthField != null ? (int)_enemyHealthField.GetValue(healthComp) : -1;

            if (_enemyHurtMethods != null && _enemyHurtMethods.Length > 0)
            {
                foreach (var method in _enemyHurtMethods)
                {
                    try
                    {
                        var pms = method.GetParameters();
                        var args = new object[pms.Length];
                        args[0] = dmg;
                        // Extra hurt parameters get the strike direction for Vector3, false for
                        // bool, -1 for int, and otherwise their defaults or null.
                        for (int p = 1; p < pms.Length; p++)
                        {
                            if (pms[p].ParameterType == typeof(Vector3)) args[p] = strikeDir;
                            else if (pms[p].ParameterType == typeof(bool)) args[p] = false;
                            else if (pms[p].ParameterType == typeof(int)) args[p] = -1;
                            else args[p] = pms[p].HasDefaultValue ? pms[p].DefaultValue : null;
                        }
                        method.Invoke(healthComp, args);
                        if (_enemyHealthField != null && (int)_enemyHealthField.GetValue(healthComp) < beforeHp) break;
                    }
                    catch { }
                }
            }

            if (_enemyHealthField != null)
            {
                int hAfter = (int)_enemyHealthField.GetValue(healthComp);
                if (beforeHp >= 0 && hAfter >= beforeHp)
                {
                    int forcedHp = Mathf.Max(0, hAfter - dmg);
                    _enemyHealthField.SetValue(healthComp, forcedHp);

                    var pvTarget = healthComp.GetComponentInParent<PhotonView>();
                    if (PhotonNetwork.InRoom && pvTarget != null)
                    {
                        try { pvTarget.RPC("HurtRPC", RpcTarget.All, dmg, strikeDir); } catch { }
                    }

                    if (forcedHp <= 0 && _enemyDeathMethod != null)
                    {
                        var pms = _enemyDeathMethod.GetParameters();
                        var args = new object[pms.Length];
                        for (int p = 0; p < pms.Length; p++)
                        {
                            args[p] = pms[p].ParameterType == typeof(Vector3) ? strikeDir : (pms[p].HasDefaultValue ? pms[p].DefaultValue : null);
                        }
                        _enemyDeathMethod.Invoke(healthComp, args);
                    }
                }
            }

            // Reaching the cap ends the fight: the target is dropped, aggro cleared and the rest
            // period started.
            if (MaxCumulativeDamagePerEnemy > 0 && _damageDealtToEnemyMap.TryGetValue(enemyId, out int nowD))
            {
                if (nowD >= MaxCumulativeDamagePerEnemy)
                {
                    _isSpinAttacking = false;
                    _nearestEnemy = null;
                    _exhaustedUntilTime = Time.time + ExhaustionRestDuration;
                    CatAggroManager.ClearAggroForCat(this);
                }
            }
        }

        /// <summary>
        /// Only the authority applies damage, at most once every 0.7 s, so overlapping hit sources
        /// cannot stack in one moment. A hit pushes the body away and up. Zero HP breaks the cat,
        /// and dropping below the flee threshold stops attacks and starts a flee away from the
        /// current enemy.
        /// </summary>
        public void TakeDamage(float amount, Vector3 knockbackDir = default(Vector3))
        {
            if (!HasSimulationAuthority() || _isBrokenDead) return;
            if (amount <= 0f || Time.time - _lastHurtTime < 0.7f) return;
            _lastHurtTime = Time.time;

            currentHp = Mathf.Max(0f, currentHp - amount);
            if (_rb != null && !_rb.isKinematic && knockbackDir.sqrMagnitude > 0.001f)
            {
                Vector3 flatKb = new Vector3(knockbackDir.x, 0f, knockbackDir.z).normalized;
                _rb.AddForce(flatKb * 3.2f + Vector3.up * 1.6f, ForceMode.Impulse);
            }

            if (currentHp <= 0f)
            {
                BroadcastCatStateToRoom();
                BreakAndKillCat();
                return;
            }

            if (currentHp < FleeHpThreshold)
            {
                _isSpinAttacking = false;
                _isAttackingValuable = false;
                _targetValuable = null;
                _targetInteractableRb = null;
                _targetHingeComp = null;

                _lowHpFleeElapsed = 0f;
                _lowHpFleeStartPos = transform.position;
                _hasLowHpFleeStartPos = true;

                Vector3 dangerPos = _nearestEnemy != null ? GetEnemyBodyCenter(_nearestEnemy) : (transform.position - transform.forward);
                _lowHpFleeTarget = FindOpenFleeDestination(dangerPos);
                _nextLowHpFleeScanTime = Time.time + 0.55f;
                CatAggroManager.ClearAggroForCat(this);
                StopBattleMusicImmediate();
            }
        }

        /// <summary>
        /// Within 1.45 m any enemy hits. Up to 2.15 m an enemy hits only when its state name
        /// contains Attack, Bite, Grab, Jump, Stun or Chase, case-insensitive.
        /// </summary>
        private bool IsEnemyInAttackingOrMeleeState(Component enemyComp, float dist)
        {
            if (dist <= 1.45f) return true;
            if (_enemyCurrentStateField != null)
            {
                string stName = _enemyCurrentStateField.GetValue(enemyComp)?.ToString() ?? string.Empty;
                if (stName.IndexOf("Attack", StringComparison.OrdinalIgnoreCase) >= 0
                    || stName.IndexOf("Bite", StringComparison.OrdinalIgnoreCase) >= 0
                    || stName.IndexOf("Grab", StringComparison.OrdinalIgnoreCase) >= 0
                    || stName.IndexOf("Jump", StringComparison.OrdinalIgnoreCase) >= 0
                    || stName.IndexOf("Stun", StringComparison.OrdinalIgnoreCase) >= 0
                    || stName.IndexOf("Chase", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return dist <= 2.15f;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks a 1.35 m sphere around a point 0.25 m up, triggers included, and skips the cat's
        /// own colliders and objects named with Pit, Kill or Void. A hurt collider belonging to an
        /// enemy or a player deals 24, an enemy body in melee range deals 18, and the first match
        /// returns. If nothing in the sphere hit, the current target is tested by distance alone.
        /// </summary>
        private void CheckIncomingMonsterHitboxes()
        {
            Vector3 ctr = transform.position + Vector3.up * 0.25f;
            int hitCount = Physics.OverlapSphereNonAlloc(ctr, 1.35f, OverlapBuffer, ~0, QueryTriggerInteraction.Collide);

            for (int i = 0; i < hitCount; i++)
            {
                var col = OverlapBuffer[i];
                if (col == null || !col.enabled || col.transform.IsChildOf(transform) || col.gameObject.name.IndexOf("Pit", StringComparison.OrdinalIgnoreCase) >= 0 || col.gameObject.name.IndexOf("Kill", StringComparison.OrdinalIgnoreCase) >= 0 || col.gameObject.name.IndexOf("Void", StringComparison.OrdinalIgnoreCase) >= 0) continue;

                if (_hurtColliderType != null)
                {
                    var hurtComp = col.GetComponentInParent(_hurtColliderType);
                    if (hurtComp != null && hurtComp.gameObject.activeInHierarchy)
                    {
                        // Hurt colliders belonging to neither an enemy nor a player avatar are
                        // ignored.
                        if (_enemyType != null && hurtComp.GetComponentInParent(_enemyType) == null && _playerAvatarType != null && hurtComp.GetComponentInParent(_playerAvatarType) == null) continue;
                        Vector3 dirH = (transform.position - hurtComp.transform.position).normalized;
                        TakeDamage(24f, dirH);
                        return;
                    }
                }

                if (_enemyType != null)
                {
                    var eComp = col.GetComponentInParent(_enemyType);
                    if (eComp != null && eComp.gameObject.activeInHierarchy)
                    {
                        Vector3 eCtr = GetEnemyBodyCenter(eComp);
                        float eDist = Vector3.Distance(ctr, eCtr);
                        if (IsEnemyInAttackingOrMeleeState(eComp, eDist))
                        {
                            Vector3 dirI = (transform.position - eCtr).normalized;
                            TakeDamage(18f, dirI);
                            return;
                        }
                    }
                }
            }

            if (_nearestEnemy != null && _nearestEnemy.gameObject.activeInHierarchy)
            {
                Vector3 mCtr = GetEnemyBodyCenter(_nearestEnemy);
                float mDist = Vector3.Distance(ctr, mCtr);
                if (IsEnemyInAttackingOrMeleeState(_nearestEnemy, mDist))
                {
                    Vector3 mDir = (transform.position - mCtr).normalized;
                    TakeDamage(18f, mDir);
                }
            }
        }

        /// <summary>
        /// Contact version of the same rules, except that any touching enemy collider deals 18
        /// without the melee state check. The 0.7 s cooldown in TakeDamage limits how often this
        /// can land.
        /// </summary>
        private void OnTriggerStay(Collider other)
        {
            if (other == null || other.gameObject == null || other.transform.IsChildOf(transform)) return;

            if (_hurtColliderType != null)
            {
                var hurtComp = other.GetComponentInParent(_hurtColliderType);
                if (hurtComp != null && hurtComp.gameObject.activeInHierarchy)
                {
                    if (_enemyType != null && hurtComp.GetComponentInParent(_enemyType) == null && _playerAvatarType != null && hurtComp.GetComponentInParent(_playerAvatarType) == null) return;
                    Vector3 dirH = (transform.position - hurtComp.transform.position).normalized;
                    TakeDamage(24f, dirH);
                    return;
                }
            }

            if (_enemyType != null)
            {
                var eComp = other.GetComponentInParent(_enemyType);
                if (eComp != null && eComp.gameObject.activeInHierarchy)
                {
                    Vector3 dirE = (transform.position - GetEnemyBodyCenter(eComp)).normalized;
                    TakeDamage(18f, dirE);
                }
            }
        }

        /// <summary>
        /// Solid contact with any part of an enemy deals 18, limited by the same cooldown.
        /// </summary>
        private void OnCollisionStay(Collision collision)
        {
            if (collision == null || collision.gameObject == null || _enemyType == null) return;
            var eComp = collision.gameObject.GetComponentInParent(_enemyType);
            if (eComp != null && eComp.gameObject.activeInHierarchy)
            {
                Vector3 dirC = (transform.position - GetEnemyBodyCenter(eComp)).normalized;
                TakeDamage(18f, dirC);
            }
        }

        /// <summary>
        /// A direction is usable when ground exists within 0.85 m (or checkDist if shorter) and a
        /// 0.14 m sphere cast along it hits nothing, or hits only a walkable surface of 52 degrees
        /// or less, such as a ramp.
        /// </summary>
        private bool IsDirectionClearAndSafe(Vector3 origin, Vector3 dir, float checkDist, out RaycastHit hitInfo)
        {
            hitInfo = default(RaycastHit);
            if (!HasGroundAhead(dir, Mathf.Min(checkDist, 0.85f))) return false;
            if (Physics.SphereCast(origin, 0.14f, dir, out hitInfo, checkDist, _navMask, QueryTriggerInteraction.Ignore))
            {
                if (Vector3.Angle(hitInfo.normal, Vector3.up) <= 52f) return true;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns a unit direction or zero, which callers read as "stop". Every 0.55 s of moving
        /// it checks for being stuck (less than 0.15 m of horizontal progress) and then backs off
        /// for 0.55 s along the wall normal while sliding sideways. Otherwise it tests three
        /// feelers, nudges 26 degrees away from a blocked side, searches a fan of angles starting
        /// on the preferred side, and finally slides along the wall ahead.
        /// </summary>
        private Vector3 ComputeAvoidanceDirection(Vector3 desiredDir, float moveSpeed, bool allowJumpOverLowObstacle = true)
        {
            desiredDir.y = 0f;
            if (desiredDir.sqrMagnitude < 0.001f) return Vector3.zero;
            desiredDir.Normalize();

            Vector3 origin = transform.position + Vector3.up * 0.28f;
            float checkDist = 1.05f;

            if (moveSpeed > 0.3f)
            {
                _stuckTimer += Time.fixedDeltaTime;
                if (_stuckTimer >= 0.55f)
                {
                    if (Vector3.Distance(new Vector3(transform.position.x, 0f, transform.position.z), new Vector3(_lastStuckCheckPos.x, 0f, _lastStuckCheckPos.z)) < 0.15f)
                    {
                        _unstuckBackoffTimer = 0.55f;
                        RaycastHit wallBlockHit;
                        if (Physics.SphereCast(origin, 0.18f, desiredDir, out wallBlockHit, 1.1f, _navMask, QueryTriggerInteraction.Ignore))
                        {
                            _unstuckBackoffNormal = Vector3.Scale(wallBlockHit.normal, new Vector3(1f, 0f, 1f)).normalized;
                        }
                        else
                        {
                            _unstuckBackoffNormal = -desiredDir;
                        }

                        // The side flips at most once per 2 s, so the cat does not alternate every
                        // stuck check.
                        if (Time.time >= _wallFollowLockUntil)
                        {
                            _wallFollowSign = -_wallFollowSign;
                            _wallFollowLockUntil = Time.time + 2.0f;
                        }
                        PickNewWanderOffset();
                    }
                    _lastStuckCheckPos = transform.position;
                    _stuckTimer = 0f;
                }
            }
            else
            {
                _stuckTimer = 0f;
                _lastStuckCheckPos = transform.position;
            }

            if (_unstuckBackoffTimer > 0f)
            {
                _unstuckBackoffTimer -= Time.fixedDeltaTime;
                Vector3 perpDir = Vector3.Cross(Vector3.up, _unstuckBackoffNormal) * _wallFollowSign;
                Vector3 combinedDir = _unstuckBackoffNormal * 0.65f + perpDir * 0.85f;
                Vector3 safeDir = combinedDir.normalized;
                if (HasGroundAhead(safeDir, 0.65f)) return safeDir;
                if (HasGroundAhead(_unstuckBackoffNormal, 0.65f)) return _unstuckBackoffNormal;
                return Vector3.zero;
            }

            Vector3 lateral = Vector3.Cross(Vector3.up, desiredDir);
            RaycastHit fwdHit, leftHit, rightHit;
            bool fwdClear = IsDirectionClearAndSafe(origin, desiredDir, checkDist, out fwdHit);
            // The lateral vector points right of the wanted direction, so this feeler starts 0.22
            // m to the left and angles 18 degrees left, and the next mirrors it on the right.
            bool leftClear = IsDirectionClearAndSafe(origin - lateral * 0.22f, Quaternion.Euler(0f, -18f, 0f) * desiredDir, checkDist * 0.85f, out leftHit);
            bool rightClear = IsDirectionClearAndSafe(origin + lateral * 0.22f, Quaternion.Euler(0f, 18f, 0f) * desiredDir, checkDist * 0.85f, out rightHit);
            bool groundAhead = HasGroundAhead(desiredDir, 0.85f);

            if (fwdClear && leftClear && rightClear)
            {
                if (allowJumpOverLowObstacle) TrySmartStepJump(desiredDir);
                return desiredDir;
            }

            if (fwdClear && (!leftClear || !rightClear))
            {
                // If the left feeler is blocked the nudge turns right (+26 degrees), otherwise
                // left.
                int guideSign = !leftClear ? 1 : -1;
                Vector3 guideDir = Quaternion.Euler(0f, guideSign * 26f, 0f) * desiredDir;
                RaycastHit guideHit;
                if (IsDirectionClearAndSafe(origin, guideDir, checkDist * 0.9f, out guideHit)) return guideDir;
            }

            if (groundAhead && allowJumpOverLowObstacle && fwdHit.collider != null) TrySmartStepJump(desiredDir);

            // The preferred side's angles come first, so a cat following a wall keeps turning the
            // same way.
            float[] searchAngles = _wallFollowSign > 0
                ? new float[] { 35f, 65f, 95f, 125f, -35f, -65f, -95f, -125f }
                : new float[] { -35f, -65f, -95f, -125f, 35f, 65f, 95f, 125f };

            foreach (float ang in searchAngles)
            {
                Vector3 candDir = Quaternion.Euler(0f, ang, 0f) * desiredDir;
                RaycastHit candHit;
                if (IsDirectionClearAndSafe(origin, candDir, checkDist * 0.9f, out candHit))
                {
                    int newSign = ang >= 0f ? 1 : -1;
                    // Switching sides is allowed only after the lock runs out, and a new lock of
                    // 1.8 s starts. Keeping the same side only refreshes the lock once it has
                    // expired.
                    if (newSign != _wallFollowSign && Time.time >= _wallFollowLockUntil)
                    {
                        _wallFollowSign = newSign;
                        _wallFollowLockUntil = Time.time + 1.8f;
                    }
                    else if (newSign == _wallFollowSign && Time.time >= _wallFollowLockUntil)
                    {
                        _wallFollowLockUntil = Time.time + 1.8f;
                    }
                    return candDir;
                }
            }

            // A blocked path with no ground ahead stops the cat instead of sliding along a ledge.
            if (!groundAhead) return Vector3.zero;

            if (fwdHit.collider != null)
            {
                // The wanted direction is laid onto the wall plane. When that is nearly zero
                // (facing the wall head-on), the cat runs along the wall toward the preferred
                // side.
                Vector3 slideDir = Vector3.ProjectOnPlane(desiredDir, fwdHit.normal);
                slideDir.y = 0f;
                if (slideDir.sqrMagnitude > 0.01f) return slideDir.normalized;
                Vector3 runDir = Vector3.Cross(Vector3.up, fwdHit.normal);
                return runDir.normalized * _wallFollowSign;
            }

            return Vector3.zero;
        }

        #endregion

        #region Physics Logic Processing (FixedUpdate)

        /// <summary>
        /// Each step runs at most one movement behaviour, in priority order: being held, sitting,
        /// teleport, shoo, low-HP flee, spin attack, valuable attack, furniture, then follow and
        /// wander. Non-authority copies only go kinematic and count down the shoo timer. Incoming
        /// hits are checked before any branch, so held or sitting cats still take damage.
        /// </summary>
        private void FixedUpdate()
        {
            if (_rb == null || _isBrokenDead) return;
            bool isHeld = IsGrabbedByAnyone();

            if (!HasSimulationAuthority())
            {
                // Remote copies are made kinematic unless held, so this client does not simulate a
                // body another client drives.
                if (!isHeld && !_rb.isKinematic) _rb.isKinematic = true;
                // A shoo from the room still runs out here, so the music flag is followed again.
                _shooFleeTimer -= Time.fixedDeltaTime;
                return;
            }

            if (!isHeld && _rb.isKinematic) _rb.isKinematic = false;
            if (!Mathf.Approximately(_rb.mass, 2.0f)) ApplyLiftableWeight();
            SampleGroundSurface();

            CheckIncomingMonsterHitboxes();

            if (isHeld)
            {
                _isSpinAttacking = false;
                _isAttackingValuable = false;
                _targetInteractableRb = null;
                _targetHingeComp = null;
                if (_rb.constraints != RigidbodyConstraints.None) _rb.constraints = RigidbodyConstraints.None;

                // A held sitting cat is turned upright gradually, with its spin cleared, while the
                // player carries it.
                if (_isSitting && !_rb.isKinematic)
                {
                    Quaternion uprightRot = GetUprightRotation();
                    _rb.MoveRotation(Quaternion.Slerp(_rb.rotation, uprightRot, Time.fixedDeltaTime * 10f));
                    _rb.angularVelocity = Vector3.zero;
                }
                return;
            }

            if (_rb.isKinematic) return;

            if (_isSitting)
            {
                Quaternion uprightRot = GetUprightRotation();
                if (Quaternion.Angle(_rb.rotation, uprightRot) > 1.5f)
                {
                    _rb.constraints = RigidbodyConstraints.None;
                    _rb.angularVelocity = Vector3.zero;
                    _rb.MoveRotation(Quaternion.Slerp(_rb.rotation, uprightRot, Time.fixedDeltaTime * 14f));
                }
                else
                {
                    _rb.MoveRotation(uprightRot);
                    _rb.angularVelocity = Vector3.zero;
                    // Offline, a settled sitting cat also locks X and Z rotation. In a room the
                    // constraints stay free.
                    if (!PhotonNetwork.InRoom) _rb.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
                }

                Vector3 sitV = _rb.velocity;
                // Horizontal sliding shrinks to 70 percent each step, so a cat dropped while
                // sitting soon stops.
                _rb.velocity = new Vector3(sitV.x * 0.7f, sitV.y, sitV.z * 0.7f);
                return;
            }

            if (_rb.constraints != RigidbodyConstraints.None) _rb.constraints = RigidbodyConstraints.None;

            if (_targetPlayer == null) UpdateOwnerFromInteractingPlayer(true);
            if (_targetPlayer != null)
            {
                float dFromOwner = Vector3.Distance(transform.position, _targetPlayer.position);
                // Beyond 16 m the cat teleports at once. Between 8.5 m and 16 m it does so after 4
                // s of continuous distance, and closer than that the timer resets.
                if (dFromOwner > FarTeleportDistance)
                {
                    TeleportToOwnerSafely();
                    return;
                }
                else if (dFromOwner > 8.5f)
                {
                    _farStuckTimer += Time.fixedDeltaTime;
                    if (_farStuckTimer >= 4.0f)
                    {
                        TeleportToOwnerSafely();
                        return;
                    }
                }
                else
                {
                    _farStuckTimer = 0f;
                }
            }

            if (_shooFleeTimer > 0f)
            {
                _shooFleeTimer -= Time.fixedDeltaTime;
                HandleShooTrajectoryFlee();
                return;
            }

            // Scans every 0.25 s. A target that is still valid is dropped only when it is 1.5 m
            // beyond the aggro range, or when it has been out of sight for 1.2 s, which takes five
            // scans. Otherwise a new nearest enemy is searched.
            _enemyScanTimer -= Time.fixedDeltaTime;
            if (_enemyScanTimer <= 0f)
            {
                _enemyScanTimer = 0.25f;
                if (_nearestEnemy != null && _nearestEnemy.gameObject.activeInHierarchy && CanEngageMonster(_nearestEnemy))
                {
                    Vector3 ePos = GetEnemyBodyCenter(_nearestEnemy);
                    if (Vector3.Distance(transform.position, ePos) > EnemyAggroDetectRange + 1.5f)
                    {
                        _nearestEnemy = FindNearestVisibleMonster(EnemyAggroDetectRange);
                        _enemyLostTimer = 0f;
                    }
                    else if (!HasLineOfSight(ePos, _nearestEnemy.transform))
                    {
                        _enemyLostTimer += 0.25f;
                        if (_enemyLostTimer >= 1.2f)
                        {
                            _nearestEnemy = FindNearestVisibleMonster(EnemyAggroDetectRange);
                            _enemyLostTimer = 0f;
                        }
                    }
                    else
                    {
                        _enemyLostTimer = 0f;
                    }
                }
                else
                {
                    _nearestEnemy = FindNearestVisibleMonster(EnemyAggroDetectRange);
                    _enemyLostTimer = 0f;
                }
            }

            if (currentHp < FleeHpThreshold)
            {
                _isSpinAttacking = false;
                _isAttackingValuable = false;
                _targetInteractableRb = null;
                _targetHingeComp = null;
                CatAggroManager.ClearAggroForCat(this);

                Vector3 dangerPoint = _nearestEnemy != null ? GetEnemyBodyCenter(_nearestEnemy) : (transform.position - transform.forward * 2f);
                HandleFleeWhenLowHp(dangerPoint);
                return;
            }

            // With no target it may fight, a Black cat still provokes the first enemy in range and
            // in sight, so enemies it cannot harm are drawn toward the cat and the player.
            if (Breed == CatBreed.Black && _nearestEnemy == null && _enemyType != null)
            {
                var sceneMs = GetCachedEnemies();
                foreach (var sm in sceneMs)
                {
                    if (sm != null && sm.gameObject.activeInHierarchy &&
                        Vector3.Distance(transform.position, GetEnemyBodyCenter(sm)) <= EnemyAggroDetectRange &&
                        HasLineOfSight(GetEnemyBodyCenter(sm), sm.transform))
                    {
                        MakeMonsterReactToCat(sm);
                        break;
                    }
                }
            }

            if (_nearestEnemy != null)
            {
                _isAttackingValuable = false;
                _targetInteractableRb = null;
                _targetHingeComp = null;
                MakeMonsterReactToCat(_nearestEnemy);

                Vector3 toTarget = GetEnemyBodyCenter(_nearestEnemy) - transform.position;
                toTarget.y = 0f;
                float actualDist = toTarget.magnitude;

                // Starting a spin delays the first strike by 0.12 s, and later strikes follow
                // StrikeInterval.
                if (!_isSpinAttacking)
                {
                    _isSpinAttacking = true;
                    _nextStrikeTime = Time.time + 0.12f;
                }

                HandleSpinAttack(toTarget, actualDist);
                return;
            }

            if (_isAttackingValuable && _targetValuable != null)
            {
                _targetInteractableRb = null;
                _targetHingeComp = null;
                HandleValuableAttack();
                return;
            }

            if (_targetInteractableRb != null)
            {
                if (!_targetInteractableRb.gameObject.activeInHierarchy ||
                    (_targetPlayer != null && Vector3.Distance(transform.position, _targetPlayer.position) > 9f))
                {
                    _targetInteractableRb = null;
                    _targetHingeComp = null;
                }
                else
                {
                    HandleOpenInteractable();
                    return;
                }
            }

            _valuableScanTimer -= Time.fixedDeltaTime;
            if (_valuableScanTimer <= 0f)
            {
                _valuableScanTimer = 0.6f;
                TryRollChanceToAttackSeenValuable();
            }

            if (CanOpenDoorsAndDrawers && !_isAttackingValuable && Time.time >= _nextInteractableScanTime)
            {
                _nextInteractableScanTime = Time.time + (Breed == CatBreed.Orange ? 0.65f : 1.1f);
                // The out parameters fill the hinge and the closed pose directly. No candidate
                // leaves the target null, so the follow logic runs.
                _targetInteractableRb = FindNearbyClosedInteractable(out _targetHingeComp, out _interactableClosedPos, out _interactableClosedRot);
                _interactableTimer = 0f;
            }

            HandleFollowAndWanderNearPlayer();
        }

        /// <summary>
        /// Called each physics step while the cat is next to its target. It sets the game hinge's
        /// open flags, takes Photon ownership of the object so its movement counts, wakes the body
        /// and pushes it. A hinge gets 14 N along the opening direction plus 12 of torque about its
        /// axis, a slider gets 15 N along its axis toward the cat, and a plain body is pulled
        /// toward the cat and lifted.
        /// </summary>
        private void GentlyOpenDoorDrawerOrChest()
        {
            if (_targetInteractableRb == null) return;

            if (_targetHingeComp != null)
            {
                try
                {
                    if (_hingeClosedField != null) _hingeClosedField.SetValue(_targetHingeComp, false);
                    if (_hingeOpenField != null) _hingeOpenField.SetValue(_targetHingeComp, true);
                    if (_hingeOpenMethod != null) _hingeOpenMethod.Invoke(_targetHingeComp, null);
                }
                catch { }
            }

            var interactPV = _targetInteractableRb.GetComponentInParent<PhotonView>();
            if (PhotonNetwork.InRoom && interactPV != null && !interactPV.IsMine)
            {
                interactPV.TransferOwnership(PhotonNetwork.LocalPlayer);
            }

            if (_targetInteractableRb.isKinematic) _targetInteractableRb.isKinematic = false;
            _targetInteractableRb.WakeUp();

            Vector3 rbCenter = _targetInteractableRb.worldCenterOfMass;
            var hj = _targetInteractableRb.GetComponent<HingeJoint>();
            var cj = _targetInteractableRb.GetComponent<ConfigurableJoint>();

            if (hj != null)
            {
                Vector3 worldAxis = _targetInteractableRb.transform.TransformDirection(hj.axis).normalized;
                Vector3 worldAnchor = _targetInteractableRb.transform.TransformPoint(hj.anchor);
                Vector3 radialDir = rbCenter - worldAnchor;
                if (radialDir.sqrMagnitude < 0.001f) radialDir = _targetInteractableRb.transform.right;

                // The axis crossed with the radial vector is the direction the door's centre moves
                // when it turns about the hinge. The sign flips it toward the chosen limit.
                Vector3 tangDir = Vector3.Cross(worldAxis * _hingeOpenSign, radialDir.normalized);
                if (tangDir.sqrMagnitude < 0.01f) tangDir = (rbCenter - transform.position).normalized;

                _targetInteractableRb.AddForce(tangDir.normalized * 14f, ForceMode.Force);
                _targetInteractableRb.AddTorque(worldAxis * (12f * _hingeOpenSign), ForceMode.Force);
                return;
            }

            if (cj != null)
            {
                Vector3 worldAxis = _targetInteractableRb.transform.TransformDirection(cj.axis).normalized;
                Vector3 toCat = (transform.position - rbCenter).normalized;
                // The slider axis is flipped to point toward the cat, so a drawer is pulled out
                // toward it rather than pushed in.
                if (Vector3.Dot(worldAxis, toCat) < 0f) worldAxis = -worldAxis;
                _targetInteractableRb.AddForce(worldAxis * 15f, ForceMode.Force);
                return;
            }

            Vector3 fallbackDir = (transform.position - rbCenter);
            fallbackDir.y = 0f;
            if (fallbackDir.sqrMagnitude < 0.001f) fallbackDir = -transform.forward;
            fallbackDir.Normalize();
            _targetInteractableRb.AddForce(fallbackDir * 13f + Vector3.up * 5.5f, ForceMode.Force);
        }

        /// <summary>
        /// The cat approaches until within 1.45 m horizontally and gives up when no safe direction
        /// exists. Next to the object it faces it, backs off if closer than 1.15 m and pushes. The
        /// target counts as done, and is never tried again, after 0.48 m of movement, 75 degrees of
        /// turn or 2.6 s of pushing.
        /// </summary>
        private void HandleOpenInteractable()
        {
            if (_targetInteractableRb == null) return;
            Vector3 targetPos = _targetInteractableRb.worldCenterOfMass;
            var col = _targetInteractableRb.GetComponentInChildren<Collider>();
            if (col != null) targetPos = col.bounds.center;

            Vector3 toTarget = targetPos - transform.position;
            toTarget.y = 0f;
            float dist = toTarget.magnitude;

            if (dist > 1.45f)
            {
                float speed = 2.45f * SpeedMultiplier;
                Vector3 safeDir = ComputeAvoidanceDirection(toTarget.normalized, speed);
                if (safeDir.sqrMagnitude > 0.01f)
                {
                    _rb.MoveRotation(Quaternion.Slerp(_rb.rotation, GetSlopeAlignedRotation(safeDir), Time.fixedDeltaTime * 9f));
                    SmoothSetPlanarVelocity(ProjectMoveOntoSlope(safeDir, speed), 18f);
                }
                else
                {
                    _targetInteractableRb = null;
                    _targetHingeComp = null;
                }
                return;
            }

            _interactableTimer += Time.fixedDeltaTime;

            if (toTarget.sqrMagnitude > 0.001f)
            {
                _rb.MoveRotation(Quaternion.Slerp(_rb.rotation, GetSlopeAlignedRotation(toTarget.normalized), Time.fixedDeltaTime * 10f));
            }

            if (dist < 1.15f && toTarget.sqrMagnitude > 0.001f)
            {
                Vector3 pushBack = -toTarget.normalized * 1.1f;
                SmoothSetPlanarVelocity(new Vector3(pushBack.x, _rb.velocity.y, pushBack.z), 10f);
            }
            else
            {
                SmoothSetPlanarVelocity(new Vector3(0f, _rb.velocity.y, 0f), 12f);
            }

            GentlyOpenDoorDrawerOrChest();

            float movedDist = Vector3.Distance(_targetInteractableRb.position, _interactableClosedPos);
            float angleChange = Quaternion.Angle(_targetInteractableRb.rotation, _interactableClosedRot);
            if (movedDist > 0.48f || angleChange > 75f || _interactableTimer >= 2.6f)
            {
                _openedInteractableIds.Add(_targetInteractableRb.GetInstanceID());
                _targetInteractableRb = null;
                _targetHingeComp = null;
                _interactableTimer = 0f;
                PickNewWanderOffset();
            }
        }

        /// <summary>
        /// Re-plans from the original scare point every 0.55 s or on arriving within 0.65 m, and
        /// runs at 3.4 m/s times the speed multiplier. It brakes when avoidance finds no way.
        /// </summary>
        private void HandleShooTrajectoryFlee()
        {
            Vector3 toShoo = _shooTargetPoint - transform.position;
            toShoo.y = 0f;
            if (toShoo.magnitude < 0.65f || Time.time >= _nextShooPathScanTime)
            {
                _nextShooPathScanTime = Time.time + 0.55f;
                _shooTargetPoint = FindOpenFleeDestination(_shooScareOrigin);
                toShoo = _shooTargetPoint - transform.position;
                toShoo.y = 0f;
            }

            if (toShoo.sqrMagnitude > 0.01f)
            {
                float sSpeed = 3.4f * SpeedMultiplier;
                Vector3 sDir = ComputeAvoidanceDirection(toShoo.normalized, sSpeed);
                if (sDir.sqrMagnitude > 0.01f)
                {
                    _rb.MoveRotation(Quaternion.Slerp(_rb.rotation, GetSlopeAlignedRotation(sDir), Time.fixedDeltaTime * 12f));
                    SmoothSetPlanarVelocity(ProjectMoveOntoSlope(sDir, sSpeed), 18f);
                }
                else
                {
                    SmoothSetPlanarVelocity(new Vector3(0f, _rb.velocity.y, 0f), 18f);
                }
            }
        }

        /// <summary>
        /// Circles the valuable at about 0.85 m. The forward speed is (distance - 0.85) times 5,
        /// clamped to -3 to 4.5, plus a constant 3 m/s sideways. At 2 m that gives 4.5 forward plus
        /// 3 sideways, about 5.4 m/s. The unit avoidance direction is scaled back by that
        /// magnitude, the cat hops every 0.52 s, and it damages the valuable once within 1.85 m
        /// after 2.2 s.
        /// </summary>
        private void HandleValuableAttack()
        {
            if (_targetValuable == null)
            {
                FinishValuableAttack();
                return;
            }

            Vector3 toVal = _targetValuable.transform.position - transform.position;
            toVal.y = 0f;
            float distH = toVal.magnitude;
            Vector3 targetDir = distH > 0.05f ? toVal.normalized : transform.forward;
            Vector3 lateralDir = Vector3.Cross(Vector3.up, targetDir);
            float forwardChase = (distH - 0.85f) * 5f;
            Vector3 combinedMove = targetDir * Mathf.Clamp(forwardChase, -3f, 4.5f) + lateralDir * 3f;

            Vector3 safeMove = combinedMove.sqrMagnitude > 0.01f ? ComputeAvoidanceDirection(combinedMove.normalized, combinedMove.magnitude) * combinedMove.magnitude : Vector3.zero;
            SmoothSetPlanarVelocity(new Vector3(safeMove.x, _rb.velocity.y, safeMove.z), 18f);

            if (_isGrounded && Time.time >= _nextHopTime)
            {
                _nextHopTime = Time.time + 0.52f;
                _rb.velocity = new Vector3(_rb.velocity.x, 2.8f, _rb.velocity.z);
            }

            if (_valuableAttackTimer <= 0.8f && distH <= 1.85f && !_valuableDamagedThisAttack) PartiallyDamageValuableObject(_targetValuable);
        }

        /// <summary>
        /// Orbits the enemy at 1.25 m. For an Orange cat (speed 1.12) at 4 m, the forward term
        /// (2.75 times 5.4 times 1.12) clamps to 5.4 and the slow orbit is 1.34. At 1 m it backs
        /// off at 1.5 while orbiting at 4.0. Step jumps are disabled here, hops come every 0.58 s,
        /// and strikes land within 2.9 m at StrikeInterval.
        /// </summary>
        private void HandleSpinAttack(Vector3 toEnemy, float enemyDist)
        {
            Vector3 targetDir = enemyDist > 0.05f ? toEnemy.normalized : transform.forward;
            Vector3 lateralDir = Vector3.Cross(Vector3.up, targetDir);
            float safeEnvelope = 1.25f;
            float forwardApproach = (enemyDist - safeEnvelope) * 5.4f * SpeedMultiplier;
            float orbitMovement = (enemyDist <= 3.2f ? 3.6f : 1.2f) * SpeedMultiplier;
            Vector3 combinedMove = targetDir * Mathf.Clamp(forwardApproach, -3.5f, 5.4f) + lateralDir * orbitMovement;

            Vector3 safeVel = combinedMove.sqrMagnitude > 0.01f ? ComputeAvoidanceDirection(combinedMove.normalized, combinedMove.magnitude, false) * combinedMove.magnitude : combinedMove;
            SmoothSetPlanarVelocity(new Vector3(safeVel.x, _rb.velocity.y, safeVel.z), 18f);

            if (_isGrounded && Time.time >= _nextHopTime)
            {
                _nextHopTime = Time.time + 0.58f;
                _rb.velocity = new Vector3(_rb.velocity.x, 2.6f, _rb.velocity.z);
            }

            if (enemyDist <= 2.9f && Time.time >= _nextStrikeTime)
            {
                _nextStrikeTime = Time.time + StrikeInterval;
                ApplyStrikeDamageToMonster(_nearestEnemy);
            }
        }

        /// <summary>
        /// Runs at 4.1 m/s times the speed multiplier, re-planning every 0.55 s or on arrival. It
        /// ends in an auto-heal sit once the cat has arrived within 0.85 m after at least 1.5 m of
        /// travel, or after 2.2 s, but only while no enemy is within 4.5 m. Otherwise it keeps
        /// fleeing.
        /// </summary>
        private void HandleFleeWhenLowHp(Vector3 dangerOrigin)
        {
            if (!_hasLowHpFleeStartPos)
            {
                _lowHpFleeStartPos = transform.position;
                _hasLowHpFleeStartPos = true;
                _lowHpFleeElapsed = 0f;
                _lowHpFleeTarget = FindOpenFleeDestination(dangerOrigin);
            }

            _lowHpFleeElapsed += Time.fixedDeltaTime;
            Vector3 toFleeTarget = _lowHpFleeTarget - transform.position;
            toFleeTarget.y = 0f;

            float movedSinceStart = Vector3.Distance(new Vector3(transform.position.x, 0f, transform.position.z), new Vector3(_lowHpFleeStartPos.x, 0f, _lowHpFleeStartPos.z));
            bool fleeDone = toFleeTarget.magnitude < 0.85f && movedSinceStart >= 1.5f;
            bool fleeTimeUp = _lowHpFleeElapsed >= 2.2f;
            bool monsterFarAway = _nearestEnemy == null || Vector3.Distance(transform.position, GetEnemyBodyCenter(_nearestEnemy)) > 4.5f;

            if ((fleeDone || fleeTimeUp) && monsterFarAway)
            {
                _isSitting = true;
                _isAutoHealingSit = true;
                _lowHpFleeElapsed = 0f;
                _hasLowHpFleeStartPos = false;
                _rb.velocity = Vector3.zero;
                _rb.angularVelocity = Vector3.zero;
                _rb.MoveRotation(GetUprightRotation());
                BroadcastCatStateToRoom();
                return;
            }

            if (toFleeTarget.magnitude < 0.85f || Time.time >= _nextLowHpFleeScanTime)
            {
                _nextLowHpFleeScanTime = Time.time + 0.55f;
                _lowHpFleeTarget = FindOpenFleeDestination(dangerOrigin);
                toFleeTarget = _lowHpFleeTarget - transform.position;
                toFleeTarget.y = 0f;
            }

            if (toFleeTarget.sqrMagnitude > 0.01f)
            {
                float flSpeed = 4.1f * SpeedMultiplier;
                Vector3 flDir = ComputeAvoidanceDirection(toFleeTarget.normalized, flSpeed);
                if (flDir.sqrMagnitude > 0.01f)
                {
                    _rb.MoveRotation(Quaternion.Slerp(_rb.rotation, GetSlopeAlignedRotation(flDir), Time.fixedDeltaTime * 11f));
                    SmoothSetPlanarVelocity(ProjectMoveOntoSlope(flDir, flSpeed), 18f);
                }
                else
                {
                    SmoothSetPlanarVelocity(new Vector3(0f, _rb.velocity.y, 0f), 18f);
                }
            }
        }

        /// <summary>
        /// Distances use the owner's position at the cat's height. Beyond 2.6 m (White) or 3.8 m
        /// (others) the cat hurries back at 2.7 m/s, or 3.6 m/s when over 7 m away, times the speed
        /// multiplier, so a Black cat 8 m away moves at 4.6 m/s. Closer, it drifts at 1.65 m/s
        /// toward the owner plus the wander offset and settles within 0.45 m.
        /// </summary>
        private void HandleFollowAndWanderNearPlayer()
        {
            if (_targetPlayer == null) return;

            Vector3 ownerPos = _targetPlayer.position;
            ownerPos.y = transform.position.y;
            float ownerToMe = Vector3.Distance(transform.position, ownerPos);
            float followMin = Breed == CatBreed.White ? 2.6f : 3.8f;

            if (ownerToMe > followMin)
            {
                // Re-picked every step while catching up, so the cat heads for a fresh spot once
                // it arrives.
                PickNewWanderOffset();
                float hurryUpSpeed = (ownerToMe > 7f ? 3.6f : 2.7f) * SpeedMultiplier;
                Vector3 followDir = (ownerPos - transform.position).normalized;
                Vector3 safeFollow = ComputeAvoidanceDirection(followDir, hurryUpSpeed);
                if (safeFollow.sqrMagnitude > 0.01f)
                {
                    _rb.MoveRotation(Quaternion.Slerp(_rb.rotation, GetSlopeAlignedRotation(safeFollow), Time.fixedDeltaTime * 9f));
                    SmoothSetPlanarVelocity(ProjectMoveOntoSlope(safeFollow, hurryUpSpeed), 18f);
                }
                else
                {
                    SmoothSetPlanarVelocity(new Vector3(0f, _rb.velocity.y, 0f), 10f);
                }
                return;
            }

            if (Time.time >= _nextWanderPickTime) PickNewWanderOffset();
            Vector3 wanderTarget = ownerPos + _wanderOffset;
            Vector3 toWander = wanderTarget - transform.position;
            toWander.y = 0f;

            if (toWander.magnitude > 0.45f)
            {
                float wSpeed = 1.65f * SpeedMultiplier;
                Vector3 wDir = ComputeAvoidanceDirection(toWander.normalized, wSpeed);
                if (wDir.sqrMagnitude > 0.01f)
                {
                    _rb.MoveRotation(Quaternion.Slerp(_rb.rotation, GetSlopeAlignedRotation(wDir), Time.fixedDeltaTime * 7f));
                    SmoothSetPlanarVelocity(ProjectMoveOntoSlope(wDir, wSpeed), 18f);
                }
                else
                {
                    // A blocked wander spot is swapped for another instead of waiting for the
                    // timer.
                    PickNewWanderOffset();
                    SmoothSetPlanarVelocity(new Vector3(0f, _rb.velocity.y, 0f), 10f);
                }
            }
            else
            {
                if (_isGrounded) _rb.MoveRotation(Quaternion.Slerp(_rb.rotation, GetSlopeAlignedRotation(transform.forward), Time.fixedDeltaTime * 6f));
                SmoothSetPlanarVelocity(new Vector3(0f, _rb.velocity.y, 0f), 8f);
            }
        }

        /// <summary>
        /// Debounced by 0.35 s of unscaled time. Toggling claims authority and binds the local
        /// avatar as the owner, so whoever toggles the cat becomes its owner. Sitting ends combat,
        /// the shoo and the music, and standing picks a fresh wander spot. The new state is
        /// broadcast right away.
        /// </summary>
        public void TogglePose()
        {
            if (Time.unscaledTime - _lastToggleTime < 0.35f) return;
            _lastToggleTime = Time.unscaledTime;
            ClaimLocalOwnership();

            if (_playerAvatarInstanceField != null)
            {
                var curr = _playerAvatarInstanceField.GetValue(null) as Component;
                if (curr != null) BindOwnerAvatar(curr);
            }

            _isSitting = !_isSitting;
            _isAutoHealingSit = false;
            _hasLowHpFleeStartPos = false;
            _targetInteractableRb = null;
            _targetHingeComp = null;

            if (_isSitting)
            {
                _isSpinAttacking = false;
                _isAttackingValuable = false;
                _shooFleeTimer = 0f;
                CatAggroManager.ClearAggroForCat(this);
                StopBattleMusicImmediate();
            }
            else
            {
                PickNewWanderOffset();
            }

            if (_rb != null)
            {
                _rb.isKinematic = false;
                _rb.angularVelocity = Vector3.zero;
                if (_isSitting) _rb.MoveRotation(GetUprightRotation());
                else _rb.constraints = RigidbodyConstraints.None;
            }

            BroadcastCatStateToRoom();
        }

        #endregion
    }
}
