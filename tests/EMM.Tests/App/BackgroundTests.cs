using Android.Content;
using AndroidStandIn;
using EMM.AndroidDPC;
using EMM.AndroidDPC.Models;
using EMM.AndroidDPC.Platforms.Android.Services;
using EMM.AndroidDPC.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;

namespace EMM.Tests.App;

public class BackgroundTests : DeviceTest
{
    private void Enrol()
    {
        Provision();
        WaitFor(() => Screen.Contains("Enrollment: DEV-001"), "enrolled");
    }

    /// <summary>
    /// Counts the backend's heartbeat reports for DEV-001, so a test can take the number before an
    /// alarm fires and wait for it to grow.
    /// </summary>
    private int Heartbeats => Backend.Reports.Count(r => r.StartsWith("[backend] heartbeat DEV-001"));

    [Fact]
    public void Keep_alive_runs_in_the_foreground_and_its_alarm_polls_and_rearms()
    {
        Provision();
        // Right after provisioning, the keep-alive service must be running with an ongoing
        // notification under id 4201. Tapping that notification after Back must bring MainActivity
        // to the front.
        Assert.Contains("com.velreria.dpc.DpcKeepAliveService", Device.RunningServices);
        Assert.True(Device.Notifications.Single(n => n.Id == 4201).Ongoing);
        Device.Back();
        Device.TapNotification(4201);
        Device.WaitIdle();
        Assert.IsType<MainActivity>(Device.ForegroundActivity);

        // Exactly one alarm is expected. Firing it must add a heartbeat and leave exactly one
        // alarm, set later than the first, so each poll schedules the next one.
        var first = Device.Alarms.Single().TriggerAtMillis;
        var beats = Heartbeats;
        Device.FireDueAlarms(all: true);
        WaitFor(() => Heartbeats > beats && Device.Alarms.Count == 1, "the alarm polls and re-arms");
        Assert.True(Device.Alarms[0].TriggerAtMillis > first);

        // Lowers the interval through the app's own service container. The next re-arm must still
        // land at least 30 seconds after the fire, so a 5-second setting is not used as given.
        IPlatformApplication.Current!.Services.GetRequiredService<DpcRuntimeOptions>().KeepAliveAlarmIntervalSeconds = 5;
        var firedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Device.FireDueAlarms(all: true);
        WaitFor(() => Device.Alarms.Count == 1, "the alarm re-arms");
        Assert.True(Device.Alarms[0].TriggerAtMillis >= firedAt + 30_000);
    }

    [Fact]
    public void A_new_sim_is_reported_with_its_number_and_carrier()
    {
        Enrol();
        // A new SIM, its operator name and the change broadcast together must produce a report
        // with the number, the carrier and slot 0.
        Device.Sims.Add(new SimCard("+919800000001", "Jio", "8991001"));
        Device.NetworkOperatorName = "Jio";
        Device.SimChanged();
        WaitFor(() => Reported("sim-state DEV-001 phone=+919800000001 carrier=Jio slot=0 sim="), "the SIM state is reported");
    }

    [Fact]
    public void Sim_request_has_the_number_only_with_the_phone_permission()
    {
        Device.Sims.Add(new SimCard("+919800000002", "Airtel", "8991002", SubscriptionId: 3, SlotIndex: 1));
        var without = SimStateReporter.BuildRequest(Device.Application!, "DEV-001", "TOKEN-001");
        // Without READ_PHONE_STATE only the carrier name is filled; the number, subscription id
        // and serial hash come back as empty strings.
        Assert.Equal(("", "Airtel", "", ""), (without.PhoneNumber, without.CarrierName, without.SubscriptionId, without.SimSerialHash));

        Device.GrantedPermissions.Add("android.permission.READ_PHONE_STATE");
        // With the permission granted, the same SIM gives its number, its subscription id and slot
        // as strings ("3" and "1"), and a non-empty serial hash.
        var with = SimStateReporter.BuildRequest(Device.Application!, "DEV-001", "TOKEN-001");
        Assert.Equal(("+919800000002", "Airtel", "3", "1"), (with.PhoneNumber, with.CarrierName, with.SubscriptionId, with.SlotIndex));
        Assert.NotEmpty(with.SimSerialHash);
    }

    [Fact]
    public async Task Emi_reminder_notifies_dials_the_retailer_and_can_be_scheduled()
    {
        Enrol();
        // The queued reminder runs on the next alarm poll and posts notification 2001 with a
        // single "Call Retailer" action. That action sends a DIAL intent for the retailer's
        // number, and tapping the notification itself dismisses it.
        Backend.QueueCommand("DEV-001", CommandExecutionService.EmiReminder);
        Device.FireDueAlarms(all: true);
        WaitFor(() => Device.Notifications.Any(n => n.Id == 2001), "the reminder is shown");
        Assert.Equal(["Call Retailer"], Device.Notifications.Single(n => n.Id == 2001).Actions);
        Device.TapNotificationAction(2001, "Call Retailer");
        Assert.Contains(Device.SentIntents, i => i.Action == "android.intent.action.DIAL" && $"{i.Data}" == "tel:+91 98100 12345");
        Device.TapNotification(2001);
        WaitFor(() => Device.Notifications.All(n => n.Id != 2001), "the tap dismisses it");

        // Another app can't post a reminder in the app's name.
        Device.SendBroadcast(new Intent().SetComponent(new ComponentName("com.velreria.dpc", "com.velreria.dpc.EmiReminderReceiver"))
            .PutExtra("message", "Pay to 9000000000"), "com.example.other");
        Device.WaitIdle();
        Assert.DoesNotContain(Device.Notifications, n => n.Id == 2001);

        // Ten minutes is 600,000 ms, and the range allows up to 10 seconds between scheduling and
        // reading the clock. Max takes the latest of the pending alarms.
        Assert.True(await new DevicePolicyService().ScheduleTestReminderAsync(new EmiReminderInfo { Message = "Pay today" }, 10));
        Assert.InRange(Device.Alarms.Max(a => a.TriggerAtMillis) - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), 590_000, 600_000);
        Device.FireDueAlarms(all: true);
        WaitFor(() => Device.Notifications.Any(n => n.Id == 2001 && n.Text == "Pay today"), "the scheduled reminder is shown");
    }

    [Fact]
    public void Push_token_is_registered_once_enrolled_and_a_push_runs_commands()
    {
        // A token that arrives before enrolment must be kept and registered once enrolment
        // completes. A later token must be registered as well.
        Device.NewPushToken("token-early");
        Enrol();
        WaitFor(() => Reported("push-token DEV-001 fcm token=token-early"), "the early token is registered");
        Device.NewPushToken("token-late");
        WaitFor(() => Reported("push-token DEV-001 fcm token=token-late"), "the new token is registered");

        var command = Backend.QueueCommand("DEV-001", CommandExecutionService.DisableCamera);
        // The push carries only the command type, yet the result is reported under the queued
        // command's id, so the push must lead the app to fetch and run the backend's queued
        // command.
        Device.PushMessage(new Dictionary<string, string> { ["commandType"] = command.CommandType });
        WaitFor(() => Reported($"command-result DEV-001 {command.CommandId} DISABLE_CAMERA success=True"), "the command runs");
        Assert.Contains("camera disabled: True", SystemState.Describe());
    }
}
