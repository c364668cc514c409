/*
 * Adds a hidden runtime toggle to a physics definition that switches interactive joint
 * configuration on or off. Turning it on zeroes the movable offsets of every joint in the
 * solution, including suppressed and nested ones. It then asks the shared solver control to
 * initialise configuration for the execution scope. Turning it off reports configuration complete.
 */
using Melmedex.Core.DataSpecs;
using Melmedex.Study.Asm.DataModel.Connections;
using Melmedex.Study.Core;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.Common.Interfaces;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.Specs;

namespace Melmedex.Study.Asm.KinematicServices
{
    [ExtensionForBehaviors(typeof(PhysicsDefinition))]
    [ExtensibleSpec(Exposure = ExposureLevel.Basic, Label = "Interactive Joint Manager",
        License = LicenseMode.DesignerModel, IsPersistent = false, Feature = "AIM.InteractiveKinematics")]
    public class InteractiveJointManagerExtension : ExtensionObject
    {
        private bool _enableJointConfiguration;
        private readonly KinematicSolverControl _kinematicSolverControl;

        public InteractiveJointManagerExtension()
        {
            _enableJointConfiguration = false;
            _kinematicSolverControl = KinematicSolverControl.Instance();
        }

        [Spec(Exposure = ExposureLevel.Hidden, Usage = SpecUsage.RunTime, Access = SpecAccess.ReadWrite,
            Label = "Enable Configuration")]
        public bool EnableJointConfiguration
        {
            get => _enableJointConfiguration;
            // UpdateIfInteractiveJointConfiguration branches on the backing field, so it relies on
            // this callback running after the new value is stored.
            set => SetPropertyAndFireEvent(ref _enableJointConfiguration, value, () => EnableJointConfiguration,
                UpdateIfInteractiveJointConfiguration);
        }

        private void UpdateIfInteractiveJointConfiguration()
        {
            var executionScope = ((PhysicsDefinition)ExtendedObject).GetExecutionScope();

            if (_enableJointConfiguration)
            {
                // Zeroing happens before initialisation, so the solver starts from zeroed joint
                // offsets.
                ZeroOutTranslationsAndRotations(executionScope);

                _kinematicSolverControl.InteractiveJointConfigurationInitialisation(executionScope);
            }
            else
            {
                _kinematicSolverControl.ConfigurationComplete();
            }
        }

        private void ZeroOutTranslationsAndRotations(IExecutionScope executionScope){
            var joints = executionScope.GetSolution()
                .GetChildObjects<Joint>(GetObjectsFlags.Recursive | GetObjectsFlags.IncludeSuppressed);

            // Marks the shared solver control as resetting while each joint's offsets are zeroed,
            // and clears the mark after the loop.
            _kinematicSolverControl.IsJointResetInProgress = true;

            foreach (var joint in joints)
            {
                var intJointControlObj = joint.GetExtensionByType<InteractiveJointControlExtension>();

                // Skips joints that have no control extension or whose behavior is not a
                // JointBehavior.
                if (intJointControlObj != null && joint.Behavior is JointBehavior)
                {
                    intJointControlObj.ResetTranslationsAndRotations();
                }
            }

            _kinematicSolverControl.IsJointResetInProgress = false;
        }
    }
}
