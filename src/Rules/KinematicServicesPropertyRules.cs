/*
 * Attaches two rules to the six degree-of-freedom properties (TranslationX/Y/Z, RotationX/Y/Z) of
 * the interactive joint control extension on Joint, and implements both rules. The visibility rule
 * shows a property only when the object is a Joint with a JointBehavior that frees the matching
 * axis and the joint is interactive. The read-only rule locks the properties unless the joint's
 * solution carries a manager extension with joint configuration enabled. RegisterRules assigns the
 * rule methods on the state provider's Joint metadata, and the rules keep no state between calls.
 */
using Melmedex.Core.Units;
using Melmedex.Study.Asm.DataModel.Connections;
using Melmedex.Study.Asm.KinematicServices.Utilities;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.Common.Interfaces;
using Melmedex.Study.Core.Common.InterfaceConditions;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.SolverManager.Rules;
using Melmedex.Study.Core.State;

namespace Melmedex.Study.Asm.KinematicServices.Rules
{
    public static class KinematicServicesPropertyRules
    {
        /// <summary>
        /// Every property gets the same pair of delegates. A new DOF property on the extension must
        /// be added to both blocks here to receive the rules.
        /// </summary>
        public static void RegisterRules(StateProvider stateProvider)
        {
            // Visibility control extension
            stateProvider.GetTypeMetadata<Joint>()
                .GetExtensionPropertyMetadata<InteractiveJointControlExtension, Quantity>(ext => ext.TranslationX).VisibilityRule = InteractiveJointControlExtensionDOFVisibilityRule;
            stateProvider.GetTypeMetadata<Joint>()
                .GetExtensionPropertyMetadata<InteractiveJointControlExtension, Quantity>(ext => ext.TranslationY).VisibilityRule = InteractiveJointControlExtensionDOFVisibilityRule;
            stateProvider.GetTypeMetadata<Joint>()
                .GetExtensionPropertyMetadata<InteractiveJointControlExtension, Quantity>(ext => ext.TranslationZ).VisibilityRule = InteractiveJointControlExtensionDOFVisibilityRule;
            stateProvider.GetTypeMetadata<Joint>()
                .GetExtensionPropertyMetadata<InteractiveJointControlExtension, Quantity>(ext => ext.RotationX).VisibilityRule = InteractiveJointControlExtensionDOFVisibilityRule;
            stateProvider.GetTypeMetadata<Joint>()
                .GetExtensionPropertyMetadata<InteractiveJointControlExtension, Quantity>(ext => ext.RotationY).VisibilityRule = InteractiveJointControlExtensionDOFVisibilityRule;
            stateProvider.GetTypeMetadata<Joint>()
                .GetExtensionPropertyMetadata<InteractiveJointControlExtension, Quantity>(ext => ext.RotationZ).VisibilityRule = InteractiveJointControlExtensionDOFVisibilityRule;

            // Read-only control extension
            stateProvider.GetTypeMetadata<Joint>()
                .GetExtensionPropertyMetadata<InteractiveJointControlExtension, Quantity>(ext => ext.TranslationX).ReadOnlyRule = InteractiveJointControlExtensionDOFReadOnlyRule;
            stateProvider.GetTypeMetadata<Joint>()
                .GetExtensionPropertyMetadata<InteractiveJointControlExtension, Quantity>(ext => ext.TranslationY).ReadOnlyRule = InteractiveJointControlExtensionDOFReadOnlyRule;
            stateProvider.GetTypeMetadata<Joint>()
                .GetExtensionPropertyMetadata<InteractiveJointControlExtension, Quantity>(ext => ext.TranslationZ).ReadOnlyRule = InteractiveJointControlExtensionDOFReadOnlyRule;
            stateProvider.GetTypeMetadata<Joint>()
                .GetExtensionPropertyMetadata<InteractiveJointControlExtension, Quantity>(ext => ext.RotationX).ReadOnlyRule = InteractiveJointControlExtensionDOFReadOnlyRule;
            stateProvider.GetTypeMetadata<Joint>()
                .GetExtensionPropertyMetadata<InteractiveJointControlExtension, Quantity>(ext => ext.RotationY).ReadOnlyRule = InteractiveJointControlExtensionDOFReadOnlyRule;
            stateProvider.GetTypeMetadata<Joint>()
                .GetExtensionPropertyMetadata<InteractiveJointControlExtension, Quantity>(ext => ext.RotationZ).ReadOnlyRule = InteractiveJointControlExtensionDOFReadOnlyRule;
        }

        /// <summary>
        /// This rule is used to control the visibility of the properties in InteractiveJointControlExtension
        /// </summary>
        public static bool InteractiveJointControlExtensionDOFVisibilityRule(UserObject item, string property)
        {
            // The object can be any UserObject. The as-cast gives null for non-joints, and the
            // following check turns that into hidden.
            Joint joint = item as Joint;

            // Item is not a joint, not visible
            if (joint == null)
            {
                return false;
            }

            // Behavior is not a joint behavior, not visible
            JointBehavior jointBehavior = joint.Behavior as JointBehavior;
            // A joint whose Behavior is missing or is not a JointBehavior has no axis information
            // to consult, so all six properties are hidden.
            if (jointBehavior == null)
            {
                return false;
            }

            // The property key is the extension type's name, a dot and the member name, for
            // example "InteractiveJointControlExtension.TranslationX". Each branch needs three
            // things: the key matches, the behavior frees that axis, and the joint is interactive.
            // For an interactive joint whose behavior only allows rotation about Z, RotationZ is
            // shown and the other five are hidden.
            if ((property == typeof(InteractiveJointControlExtension).Name + ".TranslationX") &&
                jointBehavior.CanTranslateX() &&
                InteractiveJointUtilities.IsInteractive(joint))
            {
                return true;
            }

            if ((property == typeof(InteractiveJointControlExtension).Name + ".TranslationY") &&
                jointBehavior.CanTranslateY() &&
                InteractiveJointUtilities.IsInteractive(joint))
            {
                return true;
            }

            if ((property == typeof(InteractiveJointControlExtension).Name + ".TranslationZ") &&
                jointBehavior.CanTranslateZ() &&
                InteractiveJointUtilities.IsInteractive(joint))
            {
                return true;
            }

            if ((property == typeof(InteractiveJointControlExtension).Name + ".RotationX") &&
                jointBehavior.CanRotateX() &&
                InteractiveJointUtilities.IsInteractive(joint))
            {
                return true;
            }

            if ((property == typeof(InteractiveJointControlExtension).Name + ".RotationY") &&
                jointBehavior.CanRotateY() &&
                InteractiveJointUtilities.IsInteractive(joint))
            {
                return true;
            }

            if ((property == typeof(InteractiveJointControlExtension).Name + ".RotationZ") &&
                jointBehavior.CanRotateZ() &&
                InteractiveJointUtilities.IsInteractive(joint))
            {
                return true;
            }

            // This is reached when the key matches none of the six names, when the matching axis
            // is locked, or when the joint is not interactive.
            return false;
        }

        /// <summary>
        /// This rule is used to control the read-only state of the properties in InteractiveJointControlExtension.
        /// </summary>
        public static bool InteractiveJointControlExtensionDOFReadOnlyRule(UserObject item, string property)
        {
            // This rule never looks at the property argument, so all six properties of a given
            // joint are locked or unlocked together.
            Joint joint = item as Joint;

            // Item is not a joint, read-only
            if (joint == null)
            {
                return true;
            }

            // The null-conditional means a joint without an execution scope yields a null solution
            // and stays read-only.
            var solution = joint.GetExecutionScope()?.GetSolution();
            if (solution == null)
            {
                return true;
            }

            // The enabling flag is read from the solution, not from the joint. Joints that resolve
            // to the same solution therefore always get the same answer.
            var jointManagerExtension = solution.GetExtensionByType<InteractiveJointManagerExtension>();
            if (jointManagerExtension == null)
            {
                // A solution without the manager extension keeps the properties locked, the same
                // as a non-joint or a joint without a solution.
                return true;
            }

            // Finally, mark those properties as not read-only if the EnableJointConfiguration is checked.
            return !jointManagerExtension.EnableJointConfiguration;
        }
    }
}
