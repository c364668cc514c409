/*
 * Holds one joint's interactive translation and rotation offsets, plus a validity flag for each of
 * the six degrees of freedom. Each offset setter stores its value and fires a property change
 * event. The manager extension on the solution zeroes the offsets through
 * ResetTranslationsAndRotations, which also marks every degree of freedom valid again. Whether
 * configuration is enabled is read from that manager extension. The validity flags are keyed by
 * the same label strings that the offset specs use.
 */
using System.Linq.Expressions;
using Melmedex.Core.DataSpecs;
using Melmedex.Core.Units;
using Melmedex.Study.Asm.DataModel.Connections;
using Melmedex.Study.Core;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.Common.Interfaces;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.Specs;

namespace Melmedex.Study.Asm.KinematicServices
{
    [ExtensionForBehaviors(typeof(Joint))]
    [ExtensibleSpec(Exposure = ExposureLevel.Basic, Label = "Interactive Joint Controls",
        License = LicenseMode.DesignerModel, IsPersistent = false, Feature = "AIM.InteractiveKinematics")]
    public class InteractiveJointControlExtension : ExtensionObject
    {
        private readonly KinematicSolverControl _kinematicSolverControl;

        public InteractiveJointControlExtension()
        {
            _kinematicSolverControl = KinematicSolverControl.Instance();

            // All six degrees of freedom start valid, which is the same state that
            // ResetDOFValidity restores.
            _translationXvalid = true;
            _translationYvalid = true;
            _translationZvalid = true;
            _rotationXvalid = true;
            _rotationYvalid = true;
            _rotationZvalid = true;
        }

        public bool EnableJointConfiguration
        {
            get
            {
                // Goes from the joint to its execution scope and then to the solution. If the
                // scope or the solution is missing, the null-conditional yields null and the
                // property reports false.
                var phDef = ((Joint)ExtendedObject).GetExecutionScope()?.GetSolution();
                if (phDef == null)
                {
                    return false;
                }

                var jointManagerExtension = phDef.GetExtensionByType<InteractiveJointManagerExtension>();


                // The property pattern is false when the manager extension is absent (null) and
                // also when its flag is off.
                return jointManagerExtension is { EnableJointConfiguration: true };
            }
        }

        /// <summary>
        /// The offset backing fields start at zero, in metres or radians. These are the same values
        /// that ResetTranslationsAndRotations writes.
        /// </summary>
        private Quantity _translationX = new(0, "m");

        [Spec(Exposure = ExposureLevel.Basic, IsParameterizable = false, Access = SpecAccess.ReadWrite,
            Label = "Translation X", QuantityName = "Length", IsPersistent = false,
            Feature = "AIM.InteractiveKinematics")]
        public Quantity TranslationX
        {
            get => _translationX;
            // The lambda gives SetPropertyAndFireEvent the property whose change event it raises.
            // The other five setters follow the same pattern.
            set => SetPropertyAndFireEvent(ref _translationX, value, () => TranslationX);
        }

        private Quantity _translationY = new(0, "m");

        [Spec(Exposure = ExposureLevel.Basic, IsParameterizable = false, Access = SpecAccess.ReadWrite,
            Label = "Translation Y", QuantityName = "Length", IsPersistent = false,
            Feature = "AIM.InteractiveKinematics")]
        public Quantity TranslationY
        {
            get => _translationY;
            set => SetPropertyAndFireEvent(ref _translationY, value, () => TranslationY);
        }

        private Quantity _translationZ = new(0, "m");

        [Spec(Exposure = ExposureLevel.Basic, IsParameterizable = false, Access = SpecAccess.ReadWrite,
            Label = "Translation Z", QuantityName = "Length", IsPersistent = false,
            Feature = "AIM.InteractiveKinematics")]
        public Quantity TranslationZ
        {
            get => _translationZ;
            set => SetPropertyAndFireEvent(ref _translationZ, value, () => TranslationZ);
        }

        private Quantity _rotationX = new(0, "radian");

        [Spec(Exposure = ExposureLevel.Basic, IsParameterizable = false, Access = SpecAccess.ReadWrite,
            Label = "Rotation X", QuantityName = "Angle", IsPersistent = false, Feature = "AIM.InteractiveKinematics")]
        public Quantity RotationX
        {
            get => _rotationX;
            set => SetPropertyAndFireEvent(ref _rotationX, value, () => RotationX);
        }

        private Quantity _rotationY = new(0, "radian");

        [Spec(Exposure = ExposureLevel.Basic, IsParameterizable = false, Access = SpecAccess.ReadWrite,
            Label = "Rotation Y", QuantityName = "Angle", IsPersistent = false, Feature = "AIM.InteractiveKinematics")]
        public Quantity RotationY
        {
            get => _rotationY;
            set => SetPropertyAndFireEvent(ref _rotationY, value, () => RotationY);
        }

        private Quantity _rotationZ = new(0, "radian");

        [Spec(Exposure = ExposureLevel.Basic, IsParameterizable = false, Access = SpecAccess.ReadWrite,
            Label = "Rotation Z", QuantityName = "Angle", IsPersistent = false, Feature = "AIM.InteractiveKinematics")]
        public Quantity RotationZ
        {
            get => _rotationZ;
            set => SetPropertyAndFireEvent(ref _rotationZ, value, () => RotationZ);
        }

        /// <summary>
        /// Zeroes only the axes the joint's behavior can move, and each one goes through its public
        /// setter so that change events fire. Axes that cannot move keep their current values. If
        /// the behavior is not a JointBehavior, the method returns without changing anything,
        /// including the validity flags.
        /// </summary>
        public void ResetTranslationsAndRotations()
        {
            if (((Joint)ExtendedObject).Behavior is not JointBehavior behavior)
            {
                return;
            }

            if (behavior.CanTranslateX())
            {
                TranslationX = new Quantity(0, "m");
            }

            if (behavior.CanTranslateY())
            {
                TranslationY = new Quantity(0, "m");
            }

            if (behavior.CanTranslateZ())
            {
                TranslationZ = new Quantity(0, "m");
            }

            if (behavior.CanRotateX())
            {
                RotationX = new Quantity(0, "radian");
            }

            if (behavior.CanRotateY())
            {
                RotationY = new Quantity(0, "radian");
            }

            if (behavior.CanRotateZ())
            {
                RotationZ = new Quantity(0, "radian");
            }

            // Runs after the zeroing, so every axis, whether movable or not, ends up valid.
            ResetDOFValidity();
        }

        /// <summary>
        /// Per-DOF validity flags. InvalidateDOF clears them, and ResetDOFValidity or the
        /// constructor sets them back to true.
        /// </summary>
        private bool _translationXvalid;
        private bool _translationYvalid;
        private bool _translationZvalid;
        private bool _rotationXvalid;
        private bool _rotationYvalid;
        private bool _rotationZvalid;

        /// <summary>
        /// Looks up a flag by its spec label, so "Rotation Y" returns _rotationYvalid. Matching is
        /// case-sensitive, and any unknown name, including null, gives false.
        /// </summary>
        public bool IsDOFvalid(string dofName)
        {
            switch (dofName)
            {
                case "Translation X":
                    return _translationXvalid;
                case "Translation Y":
                    return _translationYvalid;
                case "Translation Z":
                    return _translationZvalid;
                case "Rotation X":
                    return _rotationXvalid;
                case "Rotation Y":
                    return _rotationYvalid;
                case "Rotation Z":
                    return _rotationZvalid;
            }

            return false;
        }

        /// <summary>
        /// Unknown labels are ignored, so a misspelled name leaves every flag unchanged.
        /// </summary>
        public void InvalidateDOF(string dofName)
        {
            switch (dofName)
            {
                case "Translation X":
                    _translationXvalid = false;
                    break;
                case "Translation Y":
                    _translationYvalid = false;
                    break;
                case "Translation Z":
                    _translationZvalid = false;
                    break;
                case "Rotation X":
                    _rotationXvalid = false;
                    break;
                case "Rotation Y":
                    _rotationYvalid = false;
                    break;
                case "Rotation Z":
                    _rotationZvalid = false;
                    break;
            }
        }

        public void ResetDOFValidity()
        {
            _translationXvalid = true;
            _translationYvalid = true;
            _translationZvalid = true;
            _rotationXvalid = true;
            _rotationYvalid = true;
            _rotationZvalid = true;
        }
    }
}
