/*
 * Checks the interactive kinematic solver through its singleton,
 * KinematicSolverControl.Instance(). Each test builds a study with StudyBuilder, turns joint
 * configuration on, then drives a joint by setting its DOF control or by calling the solver's
 * apply methods, and compares the resulting part origins and quaternions (w, x, y, z) with values
 * worked out by hand. Turning configuration on zeroes the joint controls and records each part's
 * starting transform; a solve the supports block leaves the parts where they were and marks the
 * DOF invalid, and a failed solve during a manipulation restores the last valid value.
 */
using System;
using System.Linq;
using Melmedex.Core.Units;
using Melmedex.Libraries.MathObjects;
using Melmedex.Study.Asm.DataModel;
using Melmedex.Study.Asm.DataModel.Connections;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.MathObjects;
using Xunit;

namespace Melmedex.Study.Asm.KinematicServices.Tests
{
    public class SolverTests
    {
        /// <summary>
        /// sin 45° = cos 45°, the w and z terms of a quarter-turn quaternion about Z.
        /// </summary>
        private static readonly double Half = Math.Sqrt(0.5);

        private static KinematicSolverControl Solver => KinematicSolverControl.Instance();

        /// <summary>
        /// A point in millimetres, the unit the drag methods take their points in.
        /// </summary>
        private static Point3DUnited Millimetres(double x, double y, double z) => new("mm", new[] { x, y, z });

        [Fact]
        public void TurningConfigurationOnZeroesJointsAndRecordsPartTransforms()
        {
            var builder = new StudyBuilder();
            // Takes the second reference out of the first physics region and places Parts[1] in a
            // region of its own; both parts are then expected to have recorded transforms.
            builder.Physics.GetObjects<MechanicalPhysicsOptions>().Single().Location.References.RemoveAt(1);
            builder.Study.Add(new MechanicalPhysicsOptions { Location = new LocationSet(builder.Parts[1]) }, builder.Physics);
            var slider = builder.AddJoint(JointType.Slider, null, 2);
            // The value is set before configuration is on, so it is expected to be invalid until
            // the solver takes over.
            StudyBuilder.Controls(slider).TranslationX = new Quantity(0.3, "m");
            Assert.False(StudyBuilder.Controls(slider).IsDOFvalid("Translation X"));

            builder.Manager.EnableJointConfiguration = true;

            // Turning configuration on resets the control to zero and makes it valid.
            Assert.Equal(0, StudyBuilder.Controls(slider).TranslationX.Value);
            Assert.True(StudyBuilder.Controls(slider).IsDOFvalid("Translation X"));
            var part = builder.PartTransform(2);
            // Part 2 starts 0.2 m along X with no rotation, and that pose is also stored as its
            // initial transform.
            Assert.Equal(new[] { 0.2, 0, 0 }, part.Origin.ToDoubleValueArray());
            Assert.Equal(new double[] { 1, 0, 0, 0 }, part.Quaternion);
            Assert.Equal(new[] { 0.2, 0, 0 }, part.InitialTransform.GetTranslationArray());
            Assert.NotNull(builder.PartTransform(1));

            builder.Manager.EnableJointConfiguration = false;
            // Once configuration is off, the solver is disabled and rejects translations.
            Assert.False(Solver.IsInteractiveKinematicsEnabled);
            Assert.False(Solver.ApplyJointTranslation(slider.GetDataReference(), new Quantity(1, "mm"), "Translation X"));
        }

        [Fact]
        public void DrivingASliderMovesItsPartAndThePartsHangingFromIt()
        {
            var builder = new StudyBuilder();
            // The joint's X axis points along world Y, so a slide along the joint's X moves the
            // part along world Y.
            var slider = builder.AddJoint(JointType.Slider, null, 1, xAxis: new Vector3D(0, 1, 0), yAxis: new Vector3D(-1, 0, 0));
            builder.AddJoint(JointType.Revolute, 1, 2, new Vector3D(0.2, 0, 0));
            builder.Manager.EnableJointConfiguration = true;

            StudyBuilder.Controls(slider).TranslationX = new Quantity(50, "mm");

            StudyBuilder.Near(new[] { 0, 0.05, 0 }, builder.PartTransform(1).Origin.ToDoubleValueArray());
            // Part 2 hangs from part 1 through the revolute joint at x = 0.2, so it moves with it:
            // (0.2, 0, 0) + (0, 0.05, 0).
            StudyBuilder.Near(new[] { 0.2, 0.05, 0 }, builder.PartTransform(2).Origin.ToDoubleValueArray());
            StudyBuilder.Near(new double[] { 1, 0, 0, 0 }, builder.PartTransform(2).Quaternion);
            // The control keeps the value it was entered in, 50 mm, and does not convert it to
            // metres.
            Assert.Equal(50, StudyBuilder.Controls(slider).TranslationX.Value);
        }

        [Fact]
        public void DrivingARevoluteAndASphericalJointTurnsTheChain()
        {
            var builder = new StudyBuilder(3);
            var revolute = builder.AddJoint(JointType.Revolute, null, 2, new Vector3D(0.1, 0, 0));
            var spherical = builder.AddJoint(JointType.Spherical, 2, 3, new Vector3D(0.4, 0, 0));
            builder.Manager.EnableJointConfiguration = true;

            StudyBuilder.Controls(revolute).RotationZ = new Quantity(90, "degree");
            // Part 2 starts at (0.2, 0, 0); a quarter turn about the pivot at (0.1, 0, 0) moves it
            // to (0.1, 0.1, 0).
            StudyBuilder.Near(new[] { 0.1, 0.1, 0 }, builder.PartTransform(2).Origin.ToDoubleValueArray());
            StudyBuilder.Near(new[] { Half, 0, 0, Half }, builder.PartTransform(2).Quaternion);

            StudyBuilder.Controls(spherical).RotationX = new Quantity(90, "degree");
            // The point (0.4, 0, 0) turns about the same pivot to (0.1, 0.3, 0), and the spherical
            // rotation about that point leaves part 3's origin where it is.
            StudyBuilder.Near(new[] { 0.1, 0.3, 0 }, builder.PartTransform(3).Origin.ToDoubleValueArray());
            // Composing the quarter turn about Z with a quarter turn about X in the joint's turned
            // frame gives (0.5, 0.5, 0.5, 0.5).
            StudyBuilder.Near(new[] { 0.5, 0.5, 0.5, 0.5 }, builder.PartTransform(3).Quaternion);
            // The grounded part 1 is not part of either joint, so it stays at the origin.
            StudyBuilder.Near(new double[] { 0, 0, 0 }, builder.PartTransform(1).Origin.ToDoubleValueArray());
            Assert.Equal(90, StudyBuilder.Controls(spherical).RotationX.Value);
        }

        [Fact]
        public void DraggingByPointsAndByOrientationFollowsTheFreeDofs()
        {
            var builder = new StudyBuilder();
            // Millimetres become the user's unit system, which the last valid location below is
            // reported in.
            UnitsManager.UserUnitSystem = UnitSystem.MillimetreKilogram;
            var revolute = builder.AddJoint(JointType.Revolute, null, 1);
            var slider = builder.AddJoint(JointType.Slider, 1, 2, new Vector3D(0.2, 0, 0));
            builder.Manager.EnableJointConfiguration = true;

            // The slider frees only Translation X, so the drag from (200, 0, 0) to (230, 10, 0) mm
            // keeps the 30 mm along X and drops the 10 mm along Y.
            Assert.Equal("Translation X", Solver.GetTranslationDirection(slider.GetDataReference(),
                Millimetres(200, 0, 0), Millimetres(230, 10, 0), out var translation));
            Assert.Equal(0.03, translation.GetConvertedValue("m"), 9);
            Assert.True(Solver.ApplyJointTranslation(slider.GetDataReference(), Millimetres(200, 0, 0), Millimetres(230, 10, 0)));
            // The slider's control shows the dragged 0.03 m only after the extension is updated
            // from the solver.
            Solver.UpdateInteractiveJointControlExtensions(slider, true);
            Assert.Equal(0.03, StudyBuilder.Controls(slider).TranslationX.GetConvertedValue("m"), 9);

            var quarterTurn = new Quaternion(Half, 0, 0, Half);
            Assert.Equal("Rotation Z", Solver.GetRotationDirection(revolute.GetDataReference(), quarterTurn, out var angle));
            Assert.Equal(90, angle.GetConvertedValue("degree"), 9);
            Assert.True(Solver.ApplyJointRotation(revolute.GetDataReference(), quarterTurn));
            // Part 2 sits at 0.2 + 0.03 = 0.23 m along X; the quarter turn of the revolute at the
            // origin carries it to (0, 0.23, 0).
            StudyBuilder.Near(new[] { 0, 0.23, 0 }, Solver.GetPartTransforms()[2].GetTranslationArray());

            Solver.StoreAllJointInformation();
            var location = Solver.GetLastValidJointLocation(slider.DatabaseId.ToString());
            Assert.Equal("mm", location.Unit);
            // After the quarter turn the slider's location is reported in millimetres as (0, 230,
            // 0).
            StudyBuilder.Near(new double[] { 0, 230, 0 }, location.ToDoubleValueArray());
        }

        [Fact]
        public void BlockedSolveMarksTheDofInvalidUntilTheNextGoodSolve()
        {
            var builder = new StudyBuilder();
            var slider = builder.AddJoint(JointType.Slider, null, 1);
            builder.AddSupport(1);
            builder.Manager.EnableJointConfiguration = true;
            // A translation along Y of this slider is refused.
            Assert.False(Solver.ApplyJointTranslation(slider.GetDataReference(), new Quantity(1, "mm"), "Translation Y"));

            // The support on part 1 blocks the slide, so the part stays at the origin and the DOF
            // is reported invalid.
            StudyBuilder.Controls(slider).TranslationX = new Quantity(10, "mm");

            Assert.Equal(new double[] { 0, 0, 0 }, builder.PartTransform(1).Origin.ToDoubleValueArray());
            var message = Assert.Single(builder.Study.StateProvider.GetValidityMessages(slider));
            Assert.Equal(("TranslationX", "Translation X for the joint is invalid."), (message.PropertyName, message.Message.Text));

            // Driving back to a value that solves clears the message.
            StudyBuilder.Controls(slider).TranslationX = new Quantity(0, "mm");
            Assert.Empty(builder.Study.StateProvider.GetValidityMessages(slider));

            var spherical = builder.AddJoint(JointType.Spherical, null, 2);
            builder.AddSupport(2);
            builder.Manager.EnableJointConfiguration = true;
            StudyBuilder.Controls(spherical).RotationY = new Quantity(0.1, "radian");
            message = Assert.Single(builder.Study.StateProvider.GetValidityMessages(spherical));
            // Rotation messages use the RotateY name, while translation messages use TranslationX.
            Assert.Equal(("RotateY", "Rotation Y for the joint is invalid."), (message.PropertyName, message.Message.Text));
        }

        [Fact]
        public void FailedManipulationRestoresTheLastValidValues()
        {
            var builder = new StudyBuilder();
            var free = builder.AddJoint(JointType.Revolute, null, 1);
            var held = builder.AddJoint(JointType.Revolute, null, 2, new Vector3D(0.2, 0, 0));
            builder.AddSupport(2);
            builder.Manager.EnableJointConfiguration = true;
            // Both joints are driven as one manipulation; the finally block ends it even if an
            // assertion fails.
            Solver.InteractiveJointManipulationInProgress = true;
            try
            {
                StudyBuilder.Controls(free).RotationZ = new Quantity(0.5, "radian");
                StudyBuilder.Controls(held).RotationZ = new Quantity(0.3, "radian");
            }
            finally
            {
                Solver.InteractiveJointManipulationInProgress = false;
            }

            // The held joint is blocked by the support on part 2 and falls back to its last valid
            // value of 0, while the free joint keeps 0.5.
            Assert.Equal(0, StudyBuilder.Controls(held).RotationZ.Value);
            Assert.Equal(0.5, StudyBuilder.Controls(free).RotationZ.Value);
            // A turn of 0.5 rad about Z has half-angle 0.25, so its quaternion is (cos 0.25, 0, 0,
            // sin 0.25).
            StudyBuilder.Near(new[] { Math.Cos(0.25), 0, 0, Math.Sin(0.25) }, builder.PartTransform(1).Quaternion);
        }
    }
}
