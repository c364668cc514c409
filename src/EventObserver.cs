/*
 * Listens for the framework's project-about-to-reset event and tells the shared kinematic solver
 * control that configuration is complete, which is the same call made when joint configuration is
 * disabled.
 */
using System.Diagnostics.CodeAnalysis;
using Melmedex.Core.Events;

namespace Melmedex.Study.Asm.KinematicServices
{
    internal class EventObserver : IEventObserver, IEventFilter
    {
        public EventObserver()
        {
            // Subscribes with itself as both observer and filter; Receive still re-checks the
            // event name.
            EventManager.FrameworkInstance.Subscribe(this, this);
        }

        public bool IsMatch(IEvent eventInformation)
        {
            return eventInformation.Name == nameof(ApplicationEvents.ProjectAboutToReset);
        }

        [SuppressMessage("ReSharper", "ArrangeStaticMemberQualifier")]
        public void Receive(IEvent eventInfo)
        {
            if (eventInfo.Name == nameof(ApplicationEvents.ProjectAboutToReset))
            {
                KinematicSolverControl.Instance().ConfigurationComplete();
            }
        }
    }
}
