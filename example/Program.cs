// The host's part, played against the stand-in host in stubs/: build a small study, load the module,
// turn interactive kinematics on, drive two joints and print what changed.
using System;
using System.Linq;
using Melmedex.Core.Units;
using Melmedex.Libraries.MathObjects;
using Melmedex.Study.Asm.DataModel;
using Melmedex.Study.Asm.DataModel.Connections;
using Melmedex.Study.Asm.KinematicServices;
using Melmedex.Study.Asm.KinematicServices.DataModel;
using Melmedex.Study.Asm.KinematicServices.Utilities;
using Melmedex.Study.Core;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.Common.Geometry;
using Melmedex.Study.Core.Common.ReferenceFrames;
using Melmedex.Study.Core.SolverManager;
using Melmedex.Utilities;

var study = new Simulation();
// Registering the module's rules and behaviours on this study's state provider comes first, so
// they are in place before any object below is added or changed.
KinematicServicesModule.Initialize(study.StateProvider);

// Geometry model: an arm at the origin and a block 0.2 m along X.
var model = study.Add(new Model { Name = "Geometry" });
// Builds a body 0.1 m long along X and centred at x, so the block spans 0.15 to 0.25 m. It is
// placed by a transform translated to (x, 0, 0); its Id is offset by 100, so the arm gets 101 and
// the block 102.
BodyReference AddPart(ulong partId, string name, double x)
{
    var body = new BodyReference
    {
        Id = 100 + partId, PartId = partId, Volume = 1e-4,
        BoundingBox = new BoxMinMax(new Vector3D(x - 0.05, -0.01, -0.01), new Vector3D(x + 0.05, 0.01, 0.01)),
        PrincipalMoments = new[] { 1e-6, 2e-5, 2e-5 },
        PrincipalAxes = new[] { new Vector3D(1, 0, 0), new Vector3D(0, 1, 0), new Vector3D(0, 0, 1) }
    };
    study.Add(new ModelComponent
    {
        Name = name, Reference = body,
        CurrentTransform = Transform4x4.FromQuaternionAndTranslation(new Quaternion(), new Vector3D(x, 0, 0))
    }, model);
    return body;
}
var arm = AddPart(1, "Arm", 0);
var block = AddPart(2, "Block", 0.2);

var physics = study.Add(new PhysicsDefinition { Name = "Physics", InputModel = model, CalculationType = CalculationType.StaticGeneral });
study.Add(new SolverSettings(), physics);
study.Add(new MechanicalPhysicsOptions { Location = new LocationSet(arm, block) }, physics);
// PrintState looks up this object by type, and First() would throw without it.
study.Add(new InteractivePartTransform(), physics);

// Both initial frames point at the same reference frame, so base and mobile start coincident at
// origin. The extension is keyed by the type's name.
Joint AddJoint(string name, JointType type, LocationSet first, BodyReference second, Vector3D origin)
{
    var behavior = study.Add(new JointBehavior { Name = name + " behavior", JointType = type }, physics);
    var frame = study.Add(new ReferenceFrame { Name = name + " frame", Origin = origin }, physics);
    var joint = new Joint { Name = name };
    joint.Behavior = behavior;
    joint.Location1 = first;
    joint.Location2 = new LocationSet(second);
    joint.AddExtensionObject(nameof(InitialReferenceFrames), new InitialReferenceFrames { Base = frame, Mobile = frame });
    return study.Add(joint, physics);
}
// The revolute joint ties the arm to ground at the origin.
var revolute = AddJoint("Revolute (ground - arm)", JointType.Revolute, LocationSet.Ground, arm, new Vector3D());
// The slider joint's origin is at 0.2 m on X, where the block sits, and it connects the arm to the
// block.
var slider = AddJoint("Slider (arm - block)", JointType.Slider, new LocationSet(arm), block, new Vector3D(0.2, 0, 0));
var joints = new[] { revolute, slider };

void PrintState(string title)
{
    Console.WriteLine(title);
    // Recursive search, because the transform object may sit deeper than a direct child of
    // physics.
    var transforms = physics.GetChildObjects<InteractivePartTransform>(GetObjectsFlags.Recursive).First();
    foreach (var extension in transforms.GetAllExtensions().Values.OfType<InteractivePartTransformExtension>())
    {
        // Each component is printed with at most four decimals, so 0.70710678 prints as 0.7071.
        var q = extension.Quaternion.Select(c => c.ToString("0.####"));
        Console.WriteLine($"  part {extension.PartId}: origin {extension.Origin}, quaternion (w, x, y, z) = ({string.Join(", ", q)})");
    }
    foreach (var joint in joints)
    {
        var controls = joint.GetExtensionByType<InteractiveJointControlExtension>();
        // Lists only the degrees of freedom the state provider reports as visible for this joint,
        // using the "InteractiveJointControlExtension.Property" path. A revolute joint would
        // typically show just its rotation.
        var dofs = new[] { "TranslationX", "TranslationY", "TranslationZ", "RotationX", "RotationY", "RotationZ" }
            .Where(p => study.StateProvider.IsPropertyVisible(joint, $"{nameof(InteractiveJointControlExtension)}.{p}"))
            .Select(p => $"{p} = {controls.GetProperty(p)}");
        Console.WriteLine($"  {joint.Name}: {string.Join(", ", dofs)}");
    }
}

// The feature flag is set before the availability check and before configuration is enabled,
// because both steps follow it.
Features.Current.SetFeatureState("AIM.InteractiveKinematics", true);
foreach (var joint in joints)
{
    Console.WriteLine($"Interactive kinematics available for {joint.Name}: {InteractiveJointUtilities.IsInteractiveKinematicsAvailable(joint)}");
}

var manager = physics.GetExtensionByType<InteractiveJointManagerExtension>();
manager.EnableJointConfiguration = true;
PrintState("Configuration on:");

// Setting a control property is the drive; the next PrintState shows the resulting part
// transforms.
revolute.GetExtensionByType<InteractiveJointControlExtension>().RotationZ = new Quantity(90, "degree");
PrintState("Revolute Rotation Z set to 90 degree:");

slider.GetExtensionByType<InteractiveJointControlExtension>().TranslationX = new Quantity(50, "mm");
PrintState("Slider Translation X set to 50 mm:");

// 400 degrees is more than a full turn; the validity messages below show how the rules answer it.
revolute.GetExtensionByType<InteractiveJointControlExtension>().RotationZ = new Quantity(400, "degree");
Console.WriteLine("Revolute Rotation Z set to 400 degree; validity messages:");
foreach (var message in study.StateProvider.GetValidityMessages(revolute))
{
    Console.WriteLine($"  {message}");
}

manager.EnableJointConfiguration = false;
// Reads the solver's interactive state after configuration is switched off.
Console.WriteLine($"Configuration off; solver enabled: {KinematicSolverControl.Instance().IsInteractiveKinematicsEnabled}");
