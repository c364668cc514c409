using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Asm.Services.Api;
using Melmedex.Asm.Services.DataTransferObjects;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Core.Units;
using Melmedex.Libraries.MathObjects;
using Melmedex.Study.Asm.DataModel;
using Melmedex.Study.Asm.DataModel.Connections;
using Melmedex.Study.Asm.KinematicServices.DataModel;
using Melmedex.Study.Asm.Services.Utilities;
using Melmedex.Study.Core;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.Common.Geometry;
using Melmedex.Study.Core.Common.Interfaces;
using Melmedex.Study.Core.ExtensionMethods;
using Melmedex.Study.Core.MathObjects;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.ReferenceManager.Contracts;
using Melmedex.Study.Core.SolverManager;
using Melmedex.Study.Core.Utilities;
using Melmedex.Utilities;
using IExecutionScope = Melmedex.Study.Core.Common.Interfaces.IExecutionScope;
using IExecutionScopeExtensions = Melmedex.Study.Core.Common.Interfaces.IExecutionScopeExtensions;

namespace Melmedex.Study.Asm.KinematicServices
{
    /// <summary>
    /// Control and initialization of the kinematic interaction calls to the API.
    /// </summary>
    public class KinematicSolverControl
    {
        private AimKinematicApi _api;
        /// <summary>
        /// Settings of the scope currently initialized; null after ConfigurationComplete.
        /// </summary>
        private SolverSettings _solverSettings;
        private const bool _outputDebugInformation = false;
        #region Singleton Code
        /// <summary>
        /// Created on the first call to Instance and shared by every joint extension.
        /// </summary>
        private static KinematicSolverControl _instance;
        #endregion Singleton Code
        /// <summary>
        /// Flag. <c>True</c> if initialization of the data for interactive kinematics is complete.
        /// </summary>
        public bool IsInteractiveKinematicsEnabled { get; set; }

        /// <summary>
        /// True when a reset of joints is in progress.
        /// </summary>
        public bool IsJointResetInProgress { get; set; }

        /// <summary>
        /// Flag. Fully initializes as false.
        /// <c>True</c> if part manipulation is in progress.
        /// </summary>
        public bool InteractiveJointManipulationInProgress { get; set; }

        /// <summary>
        /// Maps the DOF labels used as increment keys and validity names to the property names on
        /// InteractiveJointControlExtension.
        /// </summary>
        readonly Dictionary<string, string> _dofPropertyNameDictionary = new Dictionary<string, string>
        {
            {"Translation X", "TranslationX"},
            {"Translation Y", "TranslationY"},
            {"Translation Z", "TranslationZ"},
            {"Rotation X", "RotationX"},
            {"Rotation Y", "RotationY"},
            {"Rotation Z", "RotationZ"}
        };

        /// <summary>
        /// Initialize default values
        /// </summary>
        KinematicSolverControl()
        {
            // The api object is created once and lives as long as the singleton.
            IsInteractiveKinematicsEnabled = false;
            InteractiveJointManipulationInProgress = false;
            IsJointResetInProgress = false;
            _api = new AimKinematicApi();
        }

        /// <summary>
        /// Builds DTOs from every user object in the current scope. The rep manager is created even
        /// when the scope has no solver settings; only the unit-system initialization is skipped.
        /// </summary>
        void CreateAndInitializeSolverRepManager()
        {
            var executionScope = _solverSettings.GetExecutionScope();

            var physicsData = KinematicsDTOUtilities.GenerateDTOs(executionScope.GetObjects<UserObject>());
            _api.CreateSolverRepManager(physicsData);

            if (executionScope.GetSolverSettings() == null)
                return;

            var unitSys = UnitsManager.GetUserUnitSystem();
            _api.InitializeSolverRepManager(unitSys, string.Empty);
        }

        void InitializeKinematicSolverManager()
        {
            var physicsFilesDir = _solverSettings.GetPhysicsFilesDirectory();
            _api.InitializeInteractiveJointConfiguration(physicsFilesDir);
        }

        /// <summary>
        /// Clearing the solver also ends any joint reset in progress.
        /// </summary>
        void ClearInitializations()
        {
            _api.ClearSolverInitialization();
            IsJointResetInProgress = false;
        }

        /// <summary>
        /// Run necessary initializations for interactive joint manipulation.
        /// </summary>
        /// <param name="executionScope">The execution scope containing all necessary physics objects.</param>
        public void InteractiveJointConfigurationInitialisation(IExecutionScope executionScope)
        {
            // The previous solution's manager is turned off before _solverSettings is replaced,
            // because DisableInteractiveKinematics reads the old settings.
            if (IsInteractiveKinematicsEnabled && _solverSettings != executionScope.GetSolverSettings())
            {
                DisableInteractiveKinematics(_solverSettings);
            }
            _solverSettings = executionScope.GetSolverSettings();
            // Each step reads _solverSettings assigned above. The flag is set last, so it becomes
            // true only after every step has returned.
            ClearInitializations();
            CreateAndInitializeSolverRepManager();
            InitializeKinematicSolverManager();
            InitialisePartTransforms(_solverSettings);

            IsInteractiveKinematicsEnabled = true;
        }

        /// <summary>
        /// Each missing link returns silently, leaving the flag untouched.
        /// </summary>
        private void DisableInteractiveKinematics(SolverSettings solverSettings)
        {
            if (solverSettings is null) return;
            if (!(solverSettings.GetExecutionScope().GetSolution() is PhysicsDefinition physics)) return;
            if (!(physics.GetExtensionByType<InteractiveJointManagerExtension>() is { } extension)) return;
            extension.EnableJointConfiguration = false;
        }

        /// <summary>
        /// Run Configuration complete method.
        /// </summary>
        public void ConfigurationComplete()
        {
            // Returns when not enabled, so a second call does not reach the api again.
            if (!IsInteractiveKinematicsEnabled)
            {
                return;
            }
            _api.ConfigurationComplete();

            // From here the apply methods that check the flag return false until the next
            // initialization.
            IsInteractiveKinematicsEnabled = false;
            _solverSettings = null;
        }

        /// <summary>
        /// Apply rotation for a specific joint identified by its dataReference (GUID).
        /// </summary>
        /// <param name="jointRef"></param>
        /// <param name="newOrientation">new orientation for joint (quaternion)</param>
        /// <returns>True if exception not thrown.</returns>
        public bool ApplyJointRotation(DataReference jointRef, Quaternion newOrientation)
        {
            if (jointRef.TryBind(out Joint joint))
            {
                // The solver identifies joints by DatabaseId as a string, the same form compared
                // against driverJointId.
                string jointId = joint.DatabaseId.ToString();
                return _api.ApplyJointRotation(jointId, newOrientation);
            }
            return false;
        }

        /// <summary>
        /// Takes in the old orientation, new orientation, and local direction of rotation for a joint
        /// and returns the local direction and the angle of the degree of freedom through which
        /// the joint is rotated to reach the new orientation from the old. If the direction of rotation is
        /// arbitrary, then returns the axis through which the body would have to be rotated to reach the
        /// new orientation from the old, if it were rotated about that axis.
        /// </summary>
        /// <param name="jointRef"></param>
        /// <param name="newOrientation">new orientation for joint (quaternion)</param>
        /// <param name="rotation">The angle through which the joint is rotated in the
        /// only/first degree freedom of the joint.</param>
        /// <returns>The local direction of rotation of the first degree of freedom of the joint,
        /// or the rotation axis if the new orientation can only be reached by rotating
        /// about an arbitrary axis.</returns>
        public string GetRotationDirection(DataReference jointRef
           , Quaternion newOrientation
           , out Quantity rotation)
        {
            if (jointRef.TryBind(out Joint joint))
            {
                string jointId = joint.DatabaseId.ToString();
                string direction = _api.GetRotationDirection(jointId, newOrientation,
                    out double rotationMagnitude, out string rotationUnit);
                rotation = new Quantity(rotationMagnitude, rotationUnit);
                return direction;
            }
            // For an unbound reference, rotation is null and the direction is empty; callers must
            // check before using rotation.
            rotation = null;
            return string.Empty;
        }

        /// <summary>
        /// Applies rotation to a specific joint.
        /// </summary>
        /// <param name="jointId">identification of the joint</param>
        /// <param name="angle">the angle through which the joint must rotate</param>
        /// <param name="dofName">the degree of freedom through which the joint will rotate</param>
        /// <returns>True if exception is not thrown</returns>
        public bool ApplyJointRotation(string jointId, Quantity angle, string dofName)
        {
            if (!IsInteractiveKinematicsEnabled)
            {
                return false;
            }

            // Value and unit are passed separately; no conversion happens here.
            return _api.ApplyJointRotation(jointId, angle.Value, angle.Unit, dofName);
        }

        /// <summary>
        /// Applies rotation to a specific joint
        /// </summary>
        /// <param name="jointId">identification of the joint</param>
        /// <param name="angleX">the angle through which the joint must rotate about the X rotation DOF</param>
        /// <param name="angleY">the angle through which the joint must rotate about the Y rotation DOF</param>
        /// <param name="angleZ">the angle through which the joint must rotate about the Z rotation DOF</param>
        /// <returns>True if exception is not thrown</returns>
        public bool ApplyJointRotation(string jointId, Quantity angleX, Quantity angleY, Quantity angleZ)
        {
            if (!IsInteractiveKinematicsEnabled)
            {
                return false;
            }
            return _api.ApplyJointRotation(jointId,
               angleX.Value, angleX.Unit,
               angleY.Value, angleY.Unit,
               angleZ.Value, angleZ.Unit);
        }

        /// <summary>
        /// Applies translation for a specific joint identified by its dataReference.
        /// </summary>
        /// <param name="jointRef"></param>
        /// <param name="oldTranslation">old joint location</param>
        /// <param name="newTranslation">new joint location</param>
        /// <param name="translation">The translation (distance through which the joint
        /// moves along the only/first direction of translation of the joint </param>
        /// <returns>The direction in which the joint is translated to achieve the new position from the old position.</returns>
        public string GetTranslationDirection(DataReference jointRef
           , Point3DUnited oldTranslation
           , Point3DUnited newTranslation
           , out Quantity translation)
        {
            if (jointRef.TryBind(out Joint joint))
            {
                string jointId = joint.DatabaseId.ToString();
                // Only the numeric components reach the solver; no unit is passed with either
                // point.
                Point3D oldLocation = new Point3D(oldTranslation.ToDoubleValueArray());
                Point3D newLocation = new Point3D(newTranslation.ToDoubleValueArray());
                string direction = _api.GetTranslationDirection(jointId,
                   oldLocation,
                   newLocation,
                   out double translationMagnitude,
                   out string translationUnit);
                translation = new Quantity(translationMagnitude, translationUnit);
                return direction;
            }
            // For an unbound reference, translation is null and the direction is empty.
            translation = null;
            return string.Empty;
        }

        /// <summary>
        /// Applies translation for a specific joint identified by its dataReference.
        /// </summary>
        /// <param name="jointRef"></param>
        /// <param name="directionalTranslation">The linear amount and unit of distance
        /// through which the joint must move in the given direction</param>
        /// <param name="localTranslationDirection">
        /// The direction of translation in the coordinate system of the moving body, in which the joint 
        /// must be translated to achieve the given directional translation. 
        /// </param>
        /// <returns>True if exception is not thrown</returns>
        public bool ApplyJointTranslation(DataReference jointRef
           , Quantity directionalTranslation, string localTranslationDirection)
        {
            // The enabled check runs before binding, so a disabled solver never touches the
            // reference.
            if (!IsInteractiveKinematicsEnabled)
            {
                return false;
            }

            if (jointRef.TryBind(out Joint joint))
            {
                string jointId = joint.DatabaseId.ToString();
                return _api.ApplyJointTranslation(jointId, directionalTranslation.Value, directionalTranslation.Unit,
                   localTranslationDirection);
            }
            return false;
        }

        /// <summary>
        /// Applies translation for a specific joint identified by its dataReference.
        /// </summary>
        /// <param name="jointRef"></param>
        /// <param name="oldLocation">Original location of the joint</param>
        /// <param name="newLocation">New location of the joint</param>
        /// <returns>True if exception is not thrown</returns>
        public bool ApplyJointTranslation(DataReference jointRef
           , Point3DUnited oldLocation, Point3DUnited newLocation)
        {
            if (!IsInteractiveKinematicsEnabled)
            {
                return false;
            }

            if (jointRef.TryBind(out Joint joint))
            {
                string jointId = joint.DatabaseId.ToString();
                Point3D oldPoint = new Point3D(oldLocation.ToDoubleValueArray());
                Point3D newPoint = new Point3D(newLocation.ToDoubleValueArray());
                return _api.ApplyJointTranslation2(jointId, oldPoint, newPoint);
            }
            return false;
        }

        /// <summary>
        /// Initialize Original position and orientation for each body handled by the Kinematic solver.
        /// This is different from the Transform Extension on the geometry because it related to interaction
        /// with the solver and separated from potential geometry changes.
        ///
        /// This initializes the extension only.
        /// </summary>
        public void InitialisePartTransforms(SolverSettings solverSettings)
        {
            // Does nothing unless the solution holds both a MechanicalPhysicsOptions and an
            // InteractivePartTransform.
            var mechPhysics = solverSettings.GetSolution().GetChildObjects<MechanicalPhysicsOptions>(GetObjectsFlags.Recursive).FirstOrDefault();
            if (mechPhysics is null) return;
            var interactivePartTransform = solverSettings.GetExecutionScope().GetSolution()
                .GetChildObjects<InteractivePartTransform>(GetObjectsFlags.Recursive).FirstOrDefault();
            if (interactivePartTransform is null)
            {
                return;
            }

            var scope = solverSettings.GetExecutionScope();
            // Parts associated with several physics options are visited once per option.
            foreach (ModelComponent modelComponent in solverSettings.GetSolution().GetChildObjects<MechanicalPhysicsOptions>(GetObjectsFlags.Recursive)
                .SelectMany(physicsOptions => AsmReferenceHelper.GetAssociatedParts(physicsOptions, scope)))
            {
                // Each extension records the solver's initial transform next to the component's
                // current transform.
                Transform4x4 originalTransform = _api.GetSolverPartInitialTransform(modelComponent.Reference.CreateReferenceData(scope));
                var simPartRef = modelComponent.Reference as IWrapGeometryReference;
                interactivePartTransform.GeneratePartTransformExtension(simPartRef.PartId,
                  modelComponent.GetCurrentTransform(),
                  originalTransform);
            }
        }

        /// <summary>
        /// Get the current transforms (including translation and rotation portions) for each body.
        /// </summary>
        /// <returns>Dictionary of Body.Id (key) and Tranform information</returns>
        public Dictionary<ulong, Transform4x4> GetPartTransforms()
        {
            return _api.GetPartTransforms();
        }

        /// <summary>
        /// Update the location and orientation of all bodies in current analysis region.
        /// </summary>
        public void UpdateBodyPositionAndOrientation(IExecutionScope executionScope)
        {
            var mechPhysics = executionScope.GetSolution().GetChildObjects<MechanicalPhysicsOptions>(GetObjectsFlags.Recursive).FirstOrDefault();
            if (mechPhysics is null) return;
            var interactivePartTransform = executionScope.GetSolution().GetChildObjects<InteractivePartTransform>(GetObjectsFlags.Recursive).FirstOrDefault();
            if (interactivePartTransform is null)
            {
                return;
            }
            // The loop follows the parts known to the solver, not the parts of the model.
            var kinematicSolverPartIds = _api.GetKinematicSolverPartIds();
            foreach (ulong partId in kinematicSolverPartIds)
            {
                var interactivePartTransformExtension = interactivePartTransform.FindPartTransformExtensions(partId);
                Transform4x4 newTransform = _api.GetPartTransform(partId);

                // The origin is stored in metres, taken straight from the translation column of
                // the solver transform.
                interactivePartTransformExtension.Origin = new Point3DUnited("m", newTransform.GetTranslationArray());
                newTransform.RetrieveQuaternionAndTranslation(out var translation, out var quaternion);
                interactivePartTransformExtension.Quaternion = quaternion.GetComponents();
                // The logger writes nothing, but its arguments are still evaluated.
                DebugLogWriter("UpdateBodyPositionAndOrientation partId={0}, DW={1}, DX={2}, DY={3}, DZ={4}, X={5}, Y={6}, Z={7}",
                  partId,
                  quaternion.DW,
                  quaternion.DX,
                  quaternion.DY,
                  quaternion.DZ,
                  translation.X,
                  translation.Y,
                  translation.Z);
            }
        }

        /// <summary>
        /// Update properties of <see cref="InteractiveJointControlExtension"/>s for all joints after changing
        /// driver dof of a joint..
        /// </summary>
        /// <param name="joint">The joint for which driver dof was changed.</param>
        /// <param name="solveSuccessful">True if solve was successful.</param>
        /// <param name="dofName">the name of the joint dof.</param>
        public void UpdateInteractiveJointControlExtensions(Joint joint, bool solveSuccessful,
            string dofName = "Uninitialized")
        {
            // A failed solve outside interactive manipulation marks only the named DOF of this
            // joint invalid and leaves every other joint alone. With the default name
            // "Uninitialized", nothing is invalidated.
            if (!InteractiveJointManipulationInProgress && !solveSuccessful)
            {
                var jointInteractiveExtension = joint.GetExtensionByType<InteractiveJointControlExtension>();
                jointInteractiveExtension.InvalidateDOF(dofName);
                return;
            }

            var physics = joint.GetSolution();
            var allJoints = physics.GetChildObjects<Joint>(GetObjectsFlags.Recursive);
            if (!allJoints.Any()) return;

            foreach (var aJoint in allJoints)
            {
                var interactiveJointControlExtension = aJoint.GetExtensionByType<InteractiveJointControlExtension>();
                if (interactiveJointControlExtension == null) continue;

                // Validity is reset on every extension before its values are refreshed.
                interactiveJointControlExtension.ResetDOFValidity();
                if (solveSuccessful)
                {
                    // Joint information is stored only after a successful solve, so the stored
                    // state reflects the last good solve.
                    _api.StoreJointInformation(aJoint.DatabaseId.ToString());
                }
                // The driver joint id is passed for every joint, not the id of the joint being
                // updated.
                UpdateJointTranslationsAndRotations(interactiveJointControlExtension, solveSuccessful, joint.DatabaseId.ToString(), dofName);
            }
        }

        /// <summary>
        /// Stores all the current values for the translations and rotations of all modified joints.
        /// WARNING: This is currently set up to store all simulation joints. Changing this command will affect
        /// the translation queries.
        /// - Store joint translations (get and store)
        /// - Rotation about complex axis         => store quaternions(and rotation direction, rotation rigidbody ID - use get rotation direction)
        /// - Rotation about single in-plane axis => store angles
        /// </summary>
        public void StoreAllJointInformation()
        {
            _api.StoreAllJointInformation();
        }

        /// <summary>
        /// Returns the last valid position of a joint
        /// </summary>
        /// <param name="jointId">The internal solver joint id</param>
        /// <returns>The last valid location of the joint in the user length unit</returns>
        public Point3DUnited GetLastValidJointLocation(string jointId)
        {
            Point3D location = _api.GetLastValidJointLocation(jointId);
            // The location is labelled with the user length unit; no conversion happens here.
            return new Point3DUnited(UnitsManager.GetUserUnitForQuantity("Length"), location.ToVector());
        }

        /// <summary>
        /// Update the translations and rotations of all joints in current analysis region. 
        /// </summary>
        /// <param name="interactiveJointControlExtension">The extension for the joint to by driven.</param>
        /// <param name="solveSuccessful">Flag indicating if solve was successful. True if successful.</param>
        /// <param name="driverJointId">The internal solver joint id of the joint to be driven </param>
        /// <param name="driverDofName"> Degree of freedom that controls the motion of this joint</param>
        public void UpdateJointTranslationsAndRotations(InteractiveJointControlExtension interactiveJointControlExtension, bool solveSuccessful, string driverJointId, 
            string driverDofName = "Uninitialized")
        {
            var joint = (Joint)interactiveJointControlExtension.ExtendedObject;
            if (!(joint.Behavior is JointBehavior jointBehavior)) return;
            var jointHasAllRotationalDOFs = jointBehavior.HasAllRotationalDOFs();
            //Set initial increment based on solve status and get current increments.
            DebugLogWriter("UpdateTranslationsAndRotations for {0} due to joint driver {1} in direction {2}", joint.Name, driverJointId, driverDofName);
            // The original increment is set before the increments are read; both calls depend on
            // the solve status.
            _api.SetJointOriginalIncrement(joint.DatabaseId.ToString(), solveSuccessful);
            var incrementsDictionary = _api.GetIncrementsDict(joint.DatabaseId.ToString(), solveSuccessful);

            foreach (var dofIncrement in incrementsDictionary)
            {
                string dofName = dofIncrement.Key;
                bool isTranslationalDof = dofName == "Translation X"
                                          || dofName == "Translation Y"
                                          || dofName == "Translation Z";
                // Increments arrive in m or radian, so the comparison and the stored value use
                // those units.
                var dofUnit = isTranslationalDof ? "m" : "radian";

                // On the driver joint with all rotational DOFs, rotational values are left as they
                // are when the solve failed or no driver DOF was named.
                if (joint.DatabaseId.ToString() == driverJointId && jointHasAllRotationalDOFs && 
                    !isTranslationalDof && (!solveSuccessful || driverDofName == "Uninitialized"))
                    continue;

                // Increment keys outside the six labels throw KeyNotFoundException in this lookup.
                Quantity oldValue = interactiveJointControlExtension.GetProperty(_dofPropertyNameDictionary[dofName]) as Quantity;

                // After a successful solve, the driving DOF keeps the value that was set, so it is
                // not written back onto itself.
                if (joint.DatabaseId.ToString() == driverJointId && dofName == driverDofName && solveSuccessful)
                    continue;
                // Values within 1e-06 of the increment, in m or radian, are not rewritten; an old
                // 0.5 m against 0.5000004 m fires no change event.
                if (DoubleComparator.Equals(oldValue.GetConvertedValue(dofUnit), incrementsDictionary[dofName], 1e-06))
                    continue;

                interactiveJointControlExtension.SetProperty(_dofPropertyNameDictionary[dofName], 
                    new Quantity(incrementsDictionary[dofName], dofUnit));
            }
        }

        /// <summary>
        /// Get the singleton instance for <see cref="KinematicSolverControl"/>.
        /// </summary>
        public static KinematicSolverControl Instance() => _instance ?? (_instance = new KinematicSolverControl());

        /// <summary>
        /// Debug output hook; writes nothing.
        /// </summary>
        public void DebugLogWriter(string format, params object[] args)
        {
        }
    }
}
