/*
 * Exercises sign-in. Password login ignores email case, and PIN login works at the branch once a
 * PIN is set. After the maximum number of failed passwords, even the right password is refused
 * with 429. One-time codes are checked by reading the six-digit code out of the queued email body,
 * and a resend late in a code's life starts a fresh ten-minute window.
 */
using Microsoft.EntityFrameworkCore;
using TelsaTia.Application.Abstractions;
using TelsaTia.Application.Admin;
using TelsaTia.Application.Notifications;
using TelsaTia.Infrastructure.Persistence;

namespace TelsaTia.Tests.Accounts;

public class SignInTests
{
    [Fact]
    public async Task Owner_signs_in_by_password_and_PIN_is_locked_out_after_five_misses_and_verifies_an_email_code()
    {
        await using var cloud = await Cloud.StartAsync();
        var owner = await cloud.RegisterAsync();
        var accounts = cloud.Get<AccountService>();
        Assert.Equal(owner.UserId, (await accounts.LoginAsync("ANA@corner.test", "secret-pass"))?.UserId);

        await cloud.Get<UserService>().SetPinAsync(owner.UserId, "2468");
        var branch = await cloud.Get<AppDbContext>().Branches.SingleAsync();
        Assert.Equal(owner.UserId, (await accounts.PinLoginAsync(owner.UserId, "2468", branch.Id))?.UserId);

        for (var i = 0; i < LoginAttempts.MaxFailures; i++)
            Assert.Null(await accounts.LoginAsync("ana@corner.test", "wrong-pass"));
        var locked = await Assert.ThrowsAsync<AppException>(() => accounts.LoginAsync("ana@corner.test", "secret-pass"));
        Assert.Equal(429, locked.StatusCode);

        var otp = cloud.Get<OtpService>();
        Assert.True(await otp.RequestAsync("new@shop.test"));
        var mail = await cloud.Get<AppDbContext>().EmailMessages.SingleAsync(m => m.ToAddress == "new@shop.test");
        var code = System.Text.RegularExpressions.Regex.Match(mail.TextBody!, @"\d{6}").Value;
        // The wrong code is built so that it always differs from the real one, so the refusal
        // cannot come from a lucky match.
        Assert.False(await otp.VerifyAsync("new@shop.test", code == "000000" ? "000001" : "000000"));
        Assert.True(await otp.VerifyAsync("new@shop.test", code));
        Assert.True(await otp.WasRecentlyVerifiedAsync("new@shop.test"));

        // A code sent again nine minutes on lasts the ten minutes its email states from the resend.
        Assert.True(await otp.RequestAsync("late@shop.test"));
        cloud.Clock.UtcNow = cloud.Clock.UtcNow.AddMinutes(9);
        Assert.True(await otp.RequestAsync("late@shop.test"));
        // This is eleven minutes after the first request but only two after the resend, so the
        // latest emailed code must still verify.
        cloud.Clock.UtcNow = cloud.Clock.UtcNow.AddMinutes(2);
        // The last email by creation time is the resend, and its code is the one that counts.
        var resent = await cloud.Get<AppDbContext>().EmailMessages.Where(m => m.ToAddress == "late@shop.test").OrderBy(m => m.CreatedAtUtc).LastAsync();
        Assert.True(await otp.VerifyAsync("late@shop.test", System.Text.RegularExpressions.Regex.Match(resent.TextBody!, @"\d{6}").Value));
    }
}
