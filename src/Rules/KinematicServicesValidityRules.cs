/*
 * Adds a validity rule that checks interactive joints against their
 * InteractiveJointControlExtension. JointValidity skips joints that are not interactive or have no
 * execution scope, then CheckRotationalJointValidity flags any rotation outside ±360 degrees.
 * After that, each free degree of freedom that the extension reports as invalid gets an error
 * message. The DOF names passed to IsDOFvalid are the same strings the behavior handlers pass to
 * the solver and to UpdateInteractiveJointControlExtensions.
 */
using Melmedex.Core.Locale;
using Melmedex.Study.Asm.DataModel.Connections;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.State;
using Melmedex.Study.Asm.Services.Rules;
using Melmedex.Study.Asm.KinematicServices.Utilities;

namespace Melmedex.Study.Asm.KinematicServices.Rules
{
  /// <summary>
  /// Static helper class used to register all "ASM Kinematic Analysis.ASM Supports" validity rules.
  /// </summary>
  public static class KinematicServicesValidityRules
  {
    /// <summary>
    /// Registers validity rules.
    /// </summary>
    public static void RegisterRules(StateProvider stateProvider)
    {
      // ASMValidityRules.IsJoint selects the items, and JointValidity repeats the Joint type check
      // before it casts.
      stateProvider.ValidityRules.Add(ASMValidityRules.IsJoint, new ValidityRule(JointValidity));
    }

    /// <summary>
    /// Validation for interactive joint extension.
    /// </summary>
    public static void JointValidity(UserObject item, IValidityRuleStateInformation state)
    {
      if (!(item is Joint joint))
      {
        return;
      }

      // only interactive joint
      if (!joint.IsInteractive())
      {
        return;
      }

      // Only local validation, no scope -> wait for interactive setup
      if (joint.GetExecutionScope() == null)
      {
        return;
      }

      if (!CheckRotationalJointValidity(joint, state))
      {
        return;
      }

      // Same extension and behavior lookup as in the rotation check; if either is missing,
      // validation ends without a message.
      var extension = joint.GetExtensionByType<InteractiveJointControlExtension>();
      var jointBehavior = joint.Behavior as JointBehavior;

      if (extension == null || jointBehavior == null)
      {
        return;
      }

      // Only DOFs the behavior allows are checked, so a locked axis never reports an error even
      // when the extension marks it invalid. Each message is attached to its own property key.
      if (jointBehavior.CanTranslateX() && !extension.IsDOFvalid("Translation X"))
      {
        state.AddStateMessage(new PropertyMessage("TranslationX", Message.Format(
          "Translation X for the joint is invalid."),
          StateMessageLevel.Error));
      }

      if (jointBehavior.CanTranslateY() && !extension.IsDOFvalid("Translation Y"))
      {
        state.AddStateMessage(new PropertyMessage("TranslationY", Message.Format(
          "Translation Y for the joint is invalid."),
          StateMessageLevel.Error));
      }

      if (jointBehavior.CanTranslateZ() && !extension.IsDOFvalid("Translation Z"))
      {
        state.AddStateMessage(new PropertyMessage("TranslationZ", Message.Format(
          "Translation Z for the joint is invalid."),
          StateMessageLevel.Error));
      }

      if (jointBehavior.CanRotateX() && !extension.IsDOFvalid("Rotation X"))
      {
        state.AddStateMessage(new PropertyMessage("RotateX", Message.Format(
          "Rotation X for the joint is invalid."),
          StateMessageLevel.Error));
      }

      if (jointBehavior.CanRotateY() && !extension.IsDOFvalid("Rotation Y"))
      {
        state.AddStateMessage(new PropertyMessage("RotateY", Message.Format(
          "Rotation Y for the joint is invalid."),
          StateMessageLevel.Error));
      }

      if (jointBehavior.CanRotateZ() && !extension.IsDOFvalid("Rotation Z"))
      {
        state.AddStateMessage(new PropertyMessage("RotateZ", Message.Format(
          "Rotation Z for the joint is invalid."),
          StateMessageLevel.Error));
      }
    }

    /// <summary>
    /// Rotation provided by user is limited to max. one revolution.
    /// </summary>
    public static bool CheckRotationalJointValidity(Joint joint, IValidityRuleStateInformation state)
    {
      // Returns true when either lookup fails, so a joint without an extension or without a
      // JointBehavior passes.
      var extension = joint.GetExtensionByType<InteractiveJointControlExtension>();
      var jointBehavior = joint.Behavior as JointBehavior;

      if (extension == null || jointBehavior == null)
      {
        return true;
      }

      if (jointBehavior.CanRotateX())
      { 
        // Angles are converted to degrees first, so the bound holds whatever unit was entered. For
        // example, -360 and 360 pass, while 370 or -361 add an error.
        var angle = extension.RotationX.GetConvertedValue("degree");
        if (angle < -360 || 360 < angle)
        {
          state.AddStateMessage(new PropertyMessage("RotateX", Message.Format(
            "Enter a rotation of less than one revolution."),
            StateMessageLevel.Error));
        }
      }

      if (jointBehavior.CanRotateY())
      {
        // Same inclusive ±360 degree range as X, with the message attached to RotateY.
        var angle = extension.RotationY.GetConvertedValue("degree");
        if (angle < -360 || 360 < angle)
        {
          state.AddStateMessage(new PropertyMessage("RotateY", Message.Format(
            "Enter a rotation of less than one revolution."),
            StateMessageLevel.Error));
        }
      }

      if (jointBehavior.CanRotateZ())
      {
        // Same inclusive ±360 degree range as X, with the message attached to RotateZ.
        var angle = extension.RotationZ.GetConvertedValue("degree");
        if (angle < -360 || 360 < angle)
        {
          state.AddStateMessage(new PropertyMessage("RotateZ", Message.Format(
            "Enter a rotation of less than one revolution."),
            StateMessageLevel.Error));
        }
      }

      return true;
    }
  }
}
