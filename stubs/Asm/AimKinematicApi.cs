// Stand-in for the Melmedex Study host's kinematic solver: a small working replacement. It builds a
// tree of parts joined by joints from the PhysicsDataContainer and moves the parts as DOF values change.
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Asm.Services.DataTransferObjects;
using Melmedex.Asm.Services.DataTransferObjects.Common;
using Melmedex.Asm.Services.DataTransferObjects.BoundaryConditions;
using Melmedex.Core.Units;
using Melmedex.Libraries.MathObjects;
using Melmedex.Study.Asm.DataModel.Connections;

namespace Melmedex.Asm.Services.Api
{
    public class AimKinematicApi
    {
        private static readonly string[] Rotations = { "Rotation X", "Rotation Y", "Rotation Z" };

        private PhysicsDataContainer _data;
        private UnitSystem _unitSystem = UnitSystem.SI;
        private Dictionary<ulong, Transform4x4> _initial = new();
        private Dictionary<ulong, Transform4x4> _current = new();
        private readonly Dictionary<string, SolverJoint> _joints = new();
        private readonly HashSet<ulong> _heldParts = new();

        /// <summary>A joint moving its child part relative to its parent part (or ground) about its frame.</summary>
        private class SolverJoint
        {
            public ulong? ParentPart;
            public ulong ChildPart;
            public Transform4x4 Frame;
            public string[] FreeDofs;
            public Dictionary<string, double> Values;
            public Dictionary<string, double> LastValid;
        }

        public void CreateSolverRepManager(PhysicsDataContainer physicsData) => _data = physicsData;

        public void InitializeSolverRepManager(UnitSystem unitSystem, string options) => _unitSystem = unitSystem;

        /// <summary>Builds the parts, joints and supports from the container, every DOF at zero.</summary>
        public void InitializeInteractiveJointConfiguration(string physicsFilesDirectory)
        {
            ClearSolverInitialization();
            foreach (var part in _data.PhysicsOptions.Values.SelectMany(options => options.PartTransforms))
            {
                _initial[part.PartId] = Transform4x4.FromRows(part.TransformRow1, part.TransformRow2, part.TransformRow3, part.TransformRow4);
            }
            _current = new Dictionary<ulong, Transform4x4>(_initial);

            foreach (var joint in _data.Joints.Values.Where(j => j.Location2.References.Any()))
            {
                var behavior = joint.JointBehaviorData;
                var general = behavior?.JointFormulation;
                var frame = joint.MobileReferenceFrame;
                var free = behavior == null ? Array.Empty<string>() : JointDegreesOfFreedom.Free(behavior.JointType,
                    general?.TranslationX ?? false, general?.TranslationY ?? false, general?.TranslationZ ?? false,
                    general?.Rotation ?? GeneralJointRotation.None);
                _joints[joint.Id.ToString()] = new SolverJoint
                {
                    ParentPart = joint.IsGrounded ? null : joint.Location1.References.FirstOrDefault()?.PartId,
                    ChildPart = joint.Location2.References[0].PartId,
                    Frame = frame == null ? new Transform4x4() : Transform4x4.FromRows(
                        new[] { frame.XAxis[0], frame.YAxis[0], frame.ZAxis[0], frame.Origin[0] },
                        new[] { frame.XAxis[1], frame.YAxis[1], frame.ZAxis[1], frame.Origin[1] },
                        new[] { frame.XAxis[2], frame.YAxis[2], frame.ZAxis[2], frame.Origin[2] },
                        new double[] { 0, 0, 0, 1 }),
                    FreeDofs = free,
                    Values = free.ToDictionary(dof => dof, _ => 0.0),
                    LastValid = free.ToDictionary(dof => dof, _ => 0.0)
                };
            }

            foreach (var support in _data.Constraints.Values.OfType<SupportData>().Where(s => s.FixedDOFs.Any()))
            {
                _heldParts.UnionWith(support.Location.References.Select(reference => reference.PartId));
            }
        }

        public void ClearSolverInitialization()
        {
            _initial = new Dictionary<ulong, Transform4x4>();
            _current = new Dictionary<ulong, Transform4x4>();
            _joints.Clear();
            _heldParts.Clear();
        }

        public void ConfigurationComplete() => ClearSolverInitialization();

        public IEnumerable<ulong> GetKinematicSolverPartIds() => _current.Keys.ToList();

        public Transform4x4 GetPartTransform(ulong partId) => _current[partId];

        public Dictionary<ulong, Transform4x4> GetPartTransforms() => new(_current);

        public Transform4x4 GetSolverPartInitialTransform(ReferenceData reference) => _initial[reference.PartId];

        public bool ApplyJointTranslation(string jointId, double value, string unit, string dofName) =>
            Apply(jointId, joint => SetDof(joint, dofName, new Quantity(value, unit).GetConvertedValue("m")));

        public bool ApplyJointRotation(string jointId, double value, string unit, string dofName) =>
            Apply(jointId, joint => SetDof(joint, dofName, new Quantity(value, unit).GetConvertedValue("radian")));

        public bool ApplyJointRotation(string jointId, double angleX, string unitX, double angleY, string unitY, double angleZ, string unitZ) =>
            Apply(jointId, joint => SetDof(joint, "Rotation X", new Quantity(angleX, unitX).GetConvertedValue("radian"))
                                    && SetDof(joint, "Rotation Y", new Quantity(angleY, unitY).GetConvertedValue("radian"))
                                    && SetDof(joint, "Rotation Z", new Quantity(angleZ, unitZ).GetConvertedValue("radian")));

        /// <summary>Turns the joint so that its mobile frame reaches the given world orientation.</summary>
        public bool ApplyJointRotation(string jointId, Quaternion newOrientation) => Apply(jointId, joint =>
        {
            if (Rotations.All(joint.FreeDofs.Contains))
            {
                var m = Transform4x4.FromQuaternionAndTranslation(RelativeRotation(joint, newOrientation), new Vector3D()).GetTransformAsMatrix();
                return SetDof(joint, "Rotation X", Math.Atan2(-m[1, 2], m[2, 2]))
                       && SetDof(joint, "Rotation Y", Math.Asin(Math.Clamp(m[0, 2], -1, 1)))
                       && SetDof(joint, "Rotation Z", Math.Atan2(-m[0, 1], m[0, 0]));
            }
            var dof = RotationDirection(joint, newOrientation, out var angle);
            return dof != string.Empty && SetDof(joint, dof, angle);
        });

        public string GetRotationDirection(string jointId, Quaternion newOrientation, out double rotation, out string rotationUnit)
        {
            rotation = 0;
            rotationUnit = "radian";
            return _joints.TryGetValue(jointId, out var joint) ? RotationDirection(joint, newOrientation, out rotation) : string.Empty;
        }

        public string GetTranslationDirection(string jointId, Point3D oldLocation, Point3D newLocation, out double translation, out string translationUnit)
        {
            translation = 0;
            translationUnit = "m";
            if (!_joints.TryGetValue(jointId, out var joint))
            {
                return string.Empty;
            }

            var moves = TranslationMoves(joint, oldLocation, newLocation);
            if (!moves.Any())
            {
                return string.Empty;
            }

            var (dof, move) = moves.OrderByDescending(m => Math.Abs(m.Move)).First();
            translation = joint.Values[dof] + move;
            return dof;
        }

        /// <summary>Moves the joint along its free translations by the move from old to new (user length unit).</summary>
        public bool ApplyJointTranslation2(string jointId, Point3D oldLocation, Point3D newLocation) => Apply(jointId, joint =>
        {
            var moves = TranslationMoves(joint, oldLocation, newLocation);
            return moves.Any() && moves.All(m => SetDof(joint, m.Dof, joint.Values[m.Dof] + m.Move));
        });

        public Dictionary<string, double> GetIncrementsDict(string jointId, bool solveSuccessful) =>
            _joints.TryGetValue(jointId, out var joint) ? new Dictionary<string, double>(joint.Values) : new Dictionary<string, double>();

        public void StoreJointInformation(string jointId)
        {
            if (_joints.TryGetValue(jointId, out var joint))
            {
                joint.LastValid = new Dictionary<string, double>(joint.Values);
            }
        }

        public void StoreAllJointInformation()
        {
            foreach (var jointId in _joints.Keys)
            {
                StoreJointInformation(jointId);
            }
        }

        /// <summary>After a failed solve, puts the joint back to its last valid values.</summary>
        public void SetJointOriginalIncrement(string jointId, bool solveSuccessful)
        {
            if (!solveSuccessful && _joints.TryGetValue(jointId, out var joint))
            {
                joint.Values = new Dictionary<string, double>(joint.LastValid);
                _current = Solve();
            }
        }

        /// <summary>The joint's origin at its last valid values, in the length unit of the unit system.</summary>
        public Point3D GetLastValidJointLocation(string jointId)
        {
            var joint = _joints[jointId];
            var origin = (BaseFrame(joint, _current) * Motion(joint.LastValid)).GetTranslationArray();
            var unit = _unitSystem.GetUnit("Length");
            return new Point3D(origin.Select(value => new Quantity(value, "m").GetConvertedValue(unit)).ToArray());
        }

        private bool Apply(string jointId, Func<SolverJoint, bool> change)
        {
            if (!_joints.TryGetValue(jointId, out var joint))
            {
                return false;
            }

            var before = new Dictionary<string, double>(joint.Values);
            var solved = change(joint) ? Solve() : null;
            if (solved == null || _heldParts.Any(part => _current.ContainsKey(part) && Moved(_current[part], solved[part])))
            {
                joint.Values = before;
                return false;
            }

            _current = solved;
            return true;
        }

        private static bool SetDof(SolverJoint joint, string dofName, double value)
        {
            if (!joint.FreeDofs.Contains(dofName))
            {
                return false;
            }
            joint.Values[dofName] = value;
            return true;
        }

        private List<(string Dof, double Move)> TranslationMoves(SolverJoint joint, Point3D oldLocation, Point3D newLocation)
        {
            var unit = _unitSystem.GetUnit("Length");
            var delta = newLocation.ToVector() - oldLocation.ToVector();
            var move = new Vector3D(new Quantity(delta.X, unit).GetConvertedValue("m"), new Quantity(delta.Y, unit).GetConvertedValue("m"),
                new Quantity(delta.Z, unit).GetConvertedValue("m"));
            var baseFrame = BaseFrame(joint, _current);
            return new[] { "Translation X", "Translation Y", "Translation Z" }
                .Select((dof, axis) => (dof, move.Dot(baseFrame.GetAxis(axis))))
                .Where(m => joint.FreeDofs.Contains(m.Item1)).ToList();
        }

        /// <summary>The free rotation DOF the joint turns about to reach the orientation, and the angle it reaches.</summary>
        private string RotationDirection(SolverJoint joint, Quaternion newOrientation, out double angle)
        {
            angle = 0;
            var free = Rotations.Where(joint.FreeDofs.Contains).ToList();
            if (!free.Any())
            {
                return string.Empty;
            }

            var q = RelativeRotation(joint, newOrientation);
            if (q.DW < 0)
            {
                q = new Quaternion(-q.DW, -q.DX, -q.DY, -q.DZ);
            }
            var axis = new[] { q.DX, q.DY, q.DZ };
            var dof = free.OrderByDescending(d => Math.Abs(axis[Array.IndexOf(Rotations, d)])).First();
            var component = axis[Array.IndexOf(Rotations, dof)];
            var sinHalf = Math.Sqrt(q.DX * q.DX + q.DY * q.DY + q.DZ * q.DZ);
            angle = sinHalf < 1e-12 ? 0 : 2 * Math.Atan2(sinHalf, q.DW) * component / sinHalf;
            return dof;
        }

        private Quaternion RelativeRotation(SolverJoint joint, Quaternion newOrientation)
        {
            var translation = new Vector3D();
            var baseOrientation = new Quaternion();
            BaseFrame(joint, _current).RetrieveQuaternionAndTranslation(ref translation, ref baseOrientation);
            return baseOrientation.Conjugate() * newOrientation;
        }

        /// <summary>The joint's frame in world coordinates, carried by its parent part's motion.</summary>
        private Transform4x4 BaseFrame(SolverJoint joint, Dictionary<ulong, Transform4x4> placed) =>
            joint.ParentPart is ulong parent && _initial.ContainsKey(parent)
                ? placed[parent] * _initial[parent].Inverse() * joint.Frame
                : joint.Frame;

        private static Transform4x4 Motion(Dictionary<string, double> values)
        {
            double Value(string dof) => values.GetValueOrDefault(dof);
            var rotation = Quaternion.FromAxisAngle(new Vector3D(1, 0, 0), Value("Rotation X"))
                           * Quaternion.FromAxisAngle(new Vector3D(0, 1, 0), Value("Rotation Y"))
                           * Quaternion.FromAxisAngle(new Vector3D(0, 0, 1), Value("Rotation Z"));
            return Transform4x4.FromQuaternionAndTranslation(rotation,
                new Vector3D(Value("Translation X"), Value("Translation Y"), Value("Translation Z")));
        }

        /// <summary>Places every part: a joint's child follows its parent and the joint's motion.</summary>
        private Dictionary<ulong, Transform4x4> Solve()
        {
            var placed = new Dictionary<ulong, Transform4x4>();

            Transform4x4 Place(ulong part, HashSet<ulong> visiting)
            {
                if (placed.TryGetValue(part, out var done))
                {
                    return done;
                }

                var joint = _joints.Values.FirstOrDefault(j => j.ChildPart == part);
                Transform4x4 result = _initial[part];
                if (joint != null && visiting.Add(part))
                {
                    if (joint.ParentPart is ulong parent && _initial.ContainsKey(parent))
                    {
                        Place(parent, visiting);
                    }
                    result = BaseFrame(joint, placed) * Motion(joint.Values) * joint.Frame.Inverse() * _initial[part];
                }
                return placed[part] = result;
            }

            foreach (var part in _initial.Keys)
            {
                Place(part, new HashSet<ulong>());
            }
            return placed;
        }

        private static bool Moved(Transform4x4 a, Transform4x4 b)
        {
            var (ma, mb) = (a.GetTransformAsMatrix(), b.GetTransformAsMatrix());
            return Enumerable.Range(0, 16).Any(i => Math.Abs(ma[i / 4, i % 4] - mb[i / 4, i % 4]) > 1e-9);
        }
    }
}
