/*
 * Tests mail delivery against a netDumbster SMTP server on a free loopback port. One
 * EmailDispatchWorker pass sends both a queued OTP mail and a critical alert. With the server then
 * stopped, a new mail stays queued with one attempt, a recorded error and a retry time in the
 * future.
 */
using System.Net;
using System.Net.Sockets;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Notifications;
using TelsaTia.Domain.Notifications;
using TelsaTia.Infrastructure.Notifications;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using netDumbster.smtp;

namespace TelsaTia.Tests.Operations;

public class EmailTests
{
    [Fact]
    public async Task Queued_mail_and_an_alert_reach_the_smtp_server_and_a_refused_send_waits_to_retry()
    {
        // Binding port 0 makes the OS pick a free port. The listener is stopped at once so the
        // SMTP server can take that port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using var smtp = SimpleSmtpServer.Start(port);
        var options = new EmailOptions { SmtpHost = "127.0.0.1", SmtpPort = port, UseStartTls = false, OwnerAlertEmail = "owner@example.test" };
        await using var h = await OpsHost.StartAsync(HostRole.Cloud, email: options);
        // The worker is the registered hosted service, called directly here instead of being
        // started.
        var worker = h.Services.GetServices<IHostedService>().OfType<EmailDispatchWorker>().Single();

        var (subject, html, text) = EmailTemplates.Otp("123456", 10);
        await h.RunAsync<EmailQueue>(q => q.QueueAndSaveAsync("buyer@example.test", "Buyer", subject, html, text, "otp"));
        await h.RunAsync<CriticalAlertService>(a => a.RaiseAsync("Disk full", "The backup disk is full."));
        Assert.Equal(2, await worker.DispatchDueAsync(default));
        Assert.Equal(2, smtp.ReceivedEmailCount);
        // The alert goes out with '[TelsaTia ALERT]' before its title.
        Assert.Contains(smtp.ReceivedEmail, m => m.Headers["Subject"] == "[TelsaTia ALERT] Disk full");

        smtp.Stop();
        await h.RunAsync<EmailQueue>(q => q.QueueAndSaveAsync("late@example.test", null, subject, html, text, "otp"));
        // With the server down, the pass sends nothing. The two earlier mails stay Sent, and the
        // refused one is kept for a later retry.
        Assert.Equal(0, await worker.DispatchDueAsync(default));
        var rows = await h.RunAsync<IAppDbContext, List<EmailMessage>>(db => db.EmailMessages.ToListAsync());
        Assert.Equal(2, rows.Count(m => m.Status == EmailStatus.Sent));
        var refused = rows.Single(m => m.ToAddress == "late@example.test");
        Assert.Equal((EmailStatus.Queued, 1), (refused.Status, refused.Attempts));
        Assert.NotNull(refused.LastError);
        Assert.True(refused.NextAttemptUtc > h.Clock.UtcNow);
    }
}
