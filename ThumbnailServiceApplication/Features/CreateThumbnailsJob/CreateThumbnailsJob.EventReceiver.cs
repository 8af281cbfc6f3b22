using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using ThumbnailServiceApplication.TimerJob;

namespace ThumbnailServiceApplication.Features.CreateThumbnailsJob
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("bc9cf9fa-4be2-4dd7-99bb-3eeb8ccc2a5c")]
    public class CreateThumbnailsJobEventReceiver : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // The cast assumes the feature is scoped to a web application, and it throws
            // otherwise.
            var spWebApp = (SPWebApplication)properties.Feature.Parent;

            // Removes any existing job first, so reactivating replaces the job instead of adding
            // another.
            DeleteJobAndSettings(spWebApp);

            var job = new TimerJob.CreateThumbnailsJob(TimerJob.CreateThumbnailsJob.JobName, spWebApp);
            //Run the job between midnight and 3:59 A.M.
            var schedule = new SPDailySchedule
            {
                BeginHour = 0,
                BeginMinute = 0,
                BeginSecond = 0,
                EndHour = 3,
                EndMinute = 59,
                EndSecond = 59
            };
            // Daily window from 00:00:00 to 03:59:59; the timer service picks a start time inside
            // it.
            job.Schedule = schedule;
            job.Update();
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            var spWebApp = (SPWebApplication)properties.Feature.Parent;
            // Deactivating removes the job, so no runs stay scheduled after the feature is off.
            DeleteJobAndSettings(spWebApp);
        }

        private void DeleteJobAndSettings(SPWebApplication webApplication)
        {
            foreach (var job in webApplication.JobDefinitions.OfType<TimerJob.CreateThumbnailsJob>())
            {
                job.Delete();
                break;
            }
        }
    }
}
