/*
 * Checks the editing rules that KinematicServicesModule registers for joints: whether each joint's
 * interactive DOF controls are visible and read-only, the check on rotations past one revolution,
 * when interactive kinematics is available, and which study changes turn joint configuration off
 * and clear the solver. Visibility depends together on the feature flag, on the manager's
 * EnableJointConfiguration, on whether the joint lies under the physics, and on the DOFs its
 * behaviour frees. Most tests switch configuration on through the builder's manager and then read
 * the answers from the study's state provider.
 */
using System.Linq;
using Melmedex.Core.Units;
using Melmedex.Study.Asm.DataModel.BoundaryConditions.Constraints;
using Melmedex.Study.Asm.DataModel.Connections;
using Melmedex.Study.Asm.KinematicServices.Utilities;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.Objects;
using Melmedex.Utilities;
using Xunit;

namespace Melmedex.Study.Asm.KinematicServices.Tests
{
    public class ModuleRulesTests
    {
        /// <summary>
        /// The six control properties, in the order VisibleDofs returns them, so the expected
        /// arrays follow this order.
        /// </summary>
        private static readonly string[] DofProperties = { "TranslationX", "TranslationY", "TranslationZ", "RotationX", "RotationY", "RotationZ" };

        /// <summary>
        /// A DOF counts as shown when the state provider reports its property path, the extension
        /// name plus the DOF, as visible.
        /// </summary>
        private static string[] VisibleDofs(StudyBuilder builder, Joint joint) => DofProperties
            .Where(p => builder.Study.StateProvider.IsPropertyVisible(joint, $"{nameof(InteractiveJointControlExtension)}.{p}")).ToArray();

        [Fact]
        public void LoadingTheModuleRegistersItsRulesAndTheResetObserver()
        {
            // The module is left unloaded so the test can compare the rules before and after
            // Initialize.
            var builder = new StudyBuilder(loadModule: false);
            var joint = builder.AddJoint(JointType.Revolute, null, 1);
            var property = $"{nameof(InteractiveJointControlExtension)}.RotationZ";
            // Without the module's rules the control is editable.
            Assert.False(builder.Study.StateProvider.IsPropertyReadOnly(joint, property));

            KinematicServicesModule.Initialize(builder.Study.StateProvider);

            Assert.True(builder.Study.StateProvider.IsPropertyReadOnly(joint, property));
            Assert.Empty(VisibleDofs(builder, joint));
            // Turning configuration on is expected to switch the solver singleton into interactive
            // mode.
            builder.Manager.EnableJointConfiguration = true;
            Assert.True(KinematicSolverControl.Instance().IsInteractiveKinematicsEnabled);
            StudyBuilder.Controls(joint).RotationZ = new Quantity(90, "degree");
            // A quarter turn about Z gives the quaternion (cos 45°, 0, 0, sin 45°) ≈ (0.7071068,
            // 0, 0, 0.7071068) in w, x, y, z order.
            StudyBuilder.Near(new[] { 0.7071068, 0, 0, 0.7071068 }, builder.PartTransform(1).Quaternion);
            // Resetting the project must turn interactive kinematics off again, the observer this
            // test's name refers to.
            builder.Study.ResetProject();
            Assert.False(KinematicSolverControl.Instance().IsInteractiveKinematicsEnabled);
        }

        [Fact]
        public void DofControlsShowWhatTheBehaviourFreesOnlyWhileInteractive()
        {
            var builder = new StudyBuilder(3);
            var revolute = builder.AddJoint(JointType.Revolute, null, 1);
            var general = builder.AddJoint(JointType.General, 1, 2,
                generalDofs: new GeneralJointDOFs { TranslationY = true, Rotation = GeneralJointRotation.FreeX });
            var cylindrical = builder.AddJoint(JointType.Cylindrical, 2, 3);
            // While configuration is off, no DOF is shown, even for a joint whose behaviour frees
            // one.
            Assert.Empty(VisibleDofs(builder, revolute));

            builder.Manager.EnableJointConfiguration = true;
            Assert.Equal(new[] { "RotationZ" }, VisibleDofs(builder, revolute));
            // The general joint shows exactly what its DOFs free: TranslationY, and RotationX from
            // FreeX.
            Assert.Equal(new[] { "TranslationY", "RotationX" }, VisibleDofs(builder, general));
            Assert.Equal(new[] { "TranslationZ", "RotationZ" }, VisibleDofs(builder, cylindrical));
            Assert.False(builder.Study.StateProvider.IsPropertyReadOnly(revolute, $"{nameof(InteractiveJointControlExtension)}.RotationZ"));

            // With the feature flag off the controls hide even while configuration is on; the flag
            // is set back on at once for the rest of the test.
            Features.Current.SetFeatureState(StudyBuilder.Feature, false);
            Assert.Empty(VisibleDofs(builder, revolute));
            Features.Current.SetFeatureState(StudyBuilder.Feature, true);

            builder.Manager.EnableJointConfiguration = false;
            Assert.Empty(VisibleDofs(builder, revolute));
            Assert.True(builder.Study.StateProvider.IsPropertyReadOnly(revolute, $"{nameof(InteractiveJointControlExtension)}.RotationZ"));

            // A joint added with no parent is outside the physics, so it gets no visible and no
            // editable controls.
            var outsidePhysics = builder.Study.Add(new Joint { Behavior = revolute.Behavior });
            Assert.Empty(VisibleDofs(builder, outsidePhysics));
            Assert.True(builder.Study.StateProvider.IsPropertyReadOnly(outsidePhysics, $"{nameof(InteractiveJointControlExtension)}.RotationZ"));
        }

        [Fact]
        public void RotationBeyondOneRevolutionIsReported()
        {
            var builder = new StudyBuilder();
            var joint = builder.AddJoint(JointType.Revolute, null, 1);
            builder.Manager.EnableJointConfiguration = true;

            // A full turn of exactly 360 degrees is still accepted.
            StudyBuilder.Controls(joint).RotationZ = new Quantity(360, "degree");
            Assert.Empty(builder.Study.StateProvider.GetValidityMessages(joint));

            // |−7| rad exceeds one revolution, 2π ≈ 6.283 rad, so one message is reported.
            StudyBuilder.Controls(joint).RotationZ = new Quantity(-7, "radian");
            var message = Assert.Single(builder.Study.StateProvider.GetValidityMessages(joint));
            // Rotation messages use the RotateZ name, not RotationZ.
            Assert.Equal("RotateZ", message.PropertyName);
            Assert.Equal("Enter a rotation of less than one revolution.", message.Message.Text);
            // A joint outside the physics gets no rotation message.
            Assert.Empty(builder.Study.StateProvider.GetValidityMessages(builder.Study.Add(new Joint { Behavior = joint.Behavior })));
        }

        [Fact]
        public void AvailabilityDependsOnFeatureJointBehavioursAndCalculationType()
        {
            // A transient study with a revolute joint is the case where interactive kinematics is
            // available.
            var builder = new StudyBuilder(calculationType: CalculationType.Transient);
            var joint = builder.AddJoint(JointType.Revolute, null, 1);
            Assert.True(InteractiveJointUtilities.IsInteractiveKinematicsAvailable(joint));

            Features.Current.SetFeatureState(StudyBuilder.Feature, false);
            Assert.False(InteractiveJointUtilities.IsInteractiveKinematicsAvailable(joint));
            Features.Current.SetFeatureState(StudyBuilder.Feature, true);

            // Modal makes it unavailable and Harmonic makes it available again.
            builder.Physics.CalculationType = CalculationType.Modal;
            Assert.False(InteractiveJointUtilities.IsInteractiveKinematicsAvailable(joint));
            builder.Physics.CalculationType = CalculationType.Harmonic;
            Assert.True(InteractiveJointUtilities.IsInteractiveKinematicsAvailable(joint));

            var withoutBehaviour = builder.AddJoint(JointType.Revolute, 1, 2);
            withoutBehaviour.Behavior = builder.Study.Add(new UserObject(), builder.Physics);
            // The first joint also becomes unavailable once another joint in the same physics gets
            // a plain UserObject as its behaviour.
            Assert.False(InteractiveJointUtilities.IsInteractiveKinematicsAvailable(joint));
        }

        [Fact]
        public void StudyChangesTurnConfigurationOffAndClearTheSolver()
        {
            var builder = new StudyBuilder();
            var joint = builder.AddJoint(JointType.Revolute, null, 1);
            var solver = KinematicSolverControl.Instance();

            builder.Manager.EnableJointConfiguration = true;
            StudyBuilder.Controls(joint).RotationZ = new Quantity(1, "radian");
            Assert.True(builder.Manager.EnableJointConfiguration);
            // Assigning Location2 its own value still counts as a change, and turns configuration
            // and the solver off.
            joint.Location2 = joint.Location2;
            Assert.False(builder.Manager.EnableJointConfiguration);
            Assert.False(solver.IsInteractiveKinematicsEnabled);
            // This edit to a joint outside the physics is made while configuration is already off.
            builder.Study.Add(new Joint()).Location2 = joint.Location2;

            builder.Manager.EnableJointConfiguration = true;
            // Adding a support turns configuration off.
            builder.AddSupport(2);
            Assert.False(builder.Manager.EnableJointConfiguration);

            builder.Manager.EnableJointConfiguration = true;
            builder.Study.Add(new Displacement { Location = new LocationSet(builder.Parts[1]) }, builder.Physics);
            Assert.False(builder.Manager.EnableJointConfiguration);
            // Turning configuration on again is expected to enable the solver again.
            builder.Manager.EnableJointConfiguration = true;
            Assert.True(solver.IsInteractiveKinematicsEnabled);

            // Turning it on while it is already on leaves it on.
            builder.Manager.EnableJointConfiguration = true;
            Assert.True(builder.Manager.EnableJointConfiguration);
            // Deleting a different physics definition leaves the solver enabled; only deleting the
            // study's own physics turns it off.
            builder.Study.Delete(builder.Study.Add(new PhysicsDefinition { InputModel = builder.Model }));
            Assert.True(solver.IsInteractiveKinematicsEnabled);
            builder.Study.Delete(builder.Physics);
            Assert.False(solver.IsInteractiveKinematicsEnabled);
            // Once the physics is gone, a joint rotation is refused.
            Assert.False(solver.ApplyJointRotation(joint.DatabaseId.ToString(), new Quantity(1, "radian"), "Rotation Z"));
        }
    }
}
