/*
 * Tests NotificationMonitor against toast files in a temporary folder, AlertSettings matching, and
 * enabling and pausing with injected permission checks, saves and polls. The folder is handed over
 * through PONTE_TOASTS, which UserNotificationListener reads on every call. Work the monitor
 * leaves on a timer or after an await runs only while Until pumps, on the thread that set the
 * static Pump as its context.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace Ponte.Tests
{
    public class AlertTests
    {
        [Fact]
        public void EnabledMonitorQueuesNewToastsOfChosenPrograms()
        {
            // Its own thread, message queue (DoEvents makes it, for the monitor's timer) and context,
            // so the pumping runs only this monitor's timer and awaits.
            Exception failure = null;
            // DoEvents runs before the context is set, and errors are caught here because an
            // exception on a plain thread would not reach xUnit.
            var thread = new Thread(() => { try { Application.DoEvents(); SynchronizationContext.SetSynchronizationContext(pump); QueueNewToasts(); } catch (Exception error) { failure = error; } });
            thread.Start();
            thread.Join();
            if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
        }

        static void QueueNewToasts()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ponte-toasts-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Every GetAccessStatus and GetNotificationsAsync call reads this variable, and with
            // no access file yet the status starts as Unspecified.
            Environment.SetEnvironmentVariable("PONTE_TOASTS", folder);
            // Written before enabling, so the first poll records it and it never becomes an alert.
            Post(folder, "before", "ChatGPT", "Antes");
            var queue = new AlertQueue(null);
            AlertSettings saved = null;
            string status = null;
            using (var monitor = new NotificationMonitor(queue, new AlertSettings(), value => saved = value) { Status = text => status = text })
            {
                // With no access file, RequestAccessAsync writes Allowed, and the save callback
                // receives settings with ResumeOnAccess set.
                var enabling = monitor.Enable(true);
                Until(() => enabling.IsCompleted);
                Assert.Equal("Avisos ativos • somente programas selecionados", status);
                Assert.True(saved.ResumeOnAccess);
                var baseline = DateTime.UtcNow.AddSeconds(1); // the first poll records what is already there
                Until(() => DateTime.UtcNow > baseline);
                Post(folder, "new", "ChatGPT", "Resposta pronta", "Seu texto", "terminou");
                Post(folder, "other", "Bloco de Notas", "Outro");
                // The expected list below holds a single alert from these two posts, the generic
                // one for ChatGPT.
                Until(() => Alerts(queue).Length > 0);
                // Affects later toasts only: with IncludeText the first text becomes the title and
                // the rest, joined with \n, the body.
                monitor.Settings = new AlertSettings { Apps = new[] { "chatgpt" }, IncludeText = true, ResumeOnAccess = true };
                Post(folder, "text", "ChatGPT", "Resposta pronta", "Seu texto", "terminou");
                Until(() => Alerts(queue).Length > 1);
                Assert.Equal(new[] { "ChatGPT|Há uma nova notificação no PC|Toque para abrir o Ponte e conferir.", "ChatGPT|Resposta pronta|Seu texto\nterminou" },
                    Alerts(queue).Select(alert => alert.app + "|" + alert.title + "|" + alert.body));
                // Access removed in the notification center: the monitor pauses but keeps the choice to resume.
                File.Delete(Path.Combine(folder, "access"));
                // Without the access file GetAccessStatus returns Unspecified, so the next
                // GetNotificationsAsync throws UnauthorizedAccessException.
                Until(() => !monitor.Enabled);
                Assert.Equal("Permissão de notificações revogada no Windows", status);
                Assert.True(monitor.Settings.ResumeOnAccess);
            }
        }

        // requestAccess (a click, else the resume with access), the remembered choice, the permission (null: fails), saving works.
        [Theory]
        [InlineData(true, false, true, true, "Avisos ativos • somente programas selecionados", true)]
        [InlineData(false, true, true, true, "Avisos ativos • somente programas selecionados", true)]
        [InlineData(false, false, true, true, null, false)]
        [InlineData(true, false, false, true, "Avisos sem permissão • clique em Ativar avisos", false)]
        [InlineData(true, false, null, true, "Não foi possível ativar os avisos. Abra o Ponte pelo menu Iniciar.", false)]
        [InlineData(true, false, true, false, "Avisos ativos • não foi possível salvar a retomada", true)]
        public async Task EnableStartsOnlyWhenAskedOrRemembered(bool requestAccess, bool resume, bool? permitted, bool saves, string expected, bool enabled)
        {
            int polls = 0;
            string status = null;
            // The monitor must pass requestAccess through as ask; a null permitted makes the check
            // throw.
            Func<bool, Task<bool>> check = ask => { Assert.Equal(requestAccess, ask); return permitted.HasValue ? Task.FromResult(permitted.Value) : throw new UnauthorizedAccessException(); };
            // A failing save must not stop enabling: the last row still ends enabled.
            Action<AlertSettings> save = value => { if (!saves) throw new IOException(); };
            using (var monitor = new NotificationMonitor(new AlertQueue(null), new AlertSettings { ResumeOnAccess = resume }, save, check, () => polls++) { Status = text => status = text })
            {
                await monitor.Enable(requestAccess);
                Assert.Equal(expected, status);
                Assert.Equal(enabled, monitor.Enabled);
                // Exactly one poll runs before Enable completes when enabling succeeds, none
                // otherwise.
                Assert.Equal(enabled ? 1 : 0, polls);
                Assert.False(monitor.Starting);
            }
        }

        [Fact]
        public async Task PauseForgetsOrKeepsTheChoiceAndCancelsAPendingCheck()
        {
            var permission = new TaskCompletionSource<bool>();
            var settings = new AlertSettings { ResumeOnAccess = true };
            string status = null;
            using (var monitor = new NotificationMonitor(new AlertQueue(null), settings, null, ask => permission.Task, () => { }) { Status = text => status = text })
            {
                var enabling = monitor.Enable(true);
                Assert.True(monitor.Starting);
                monitor.Pause(false);
                // The permission is still pending with Starting true; granting it now must not
                // enable, since Pause(false) cancelled the check.
                permission.SetResult(true);
                await enabling;
                Assert.False(monitor.Enabled);
                Assert.Equal("Avisos aguardam ativação do acesso", status);
                Assert.True(settings.ResumeOnAccess);
                // Pause(true) clears ResumeOnAccess on the very object passed in, so the test
                // reads it with no save callback.
                monitor.Pause(true);
                Assert.Equal("Avisos pausados", status);
                Assert.False(settings.ResumeOnAccess);
            }
        }

        [Theory]
        [InlineData("ChatGPT", true)]
        [InlineData("OpenAI ChatGPT Desktop", true)]
        [InlineData("chatgpt", true)]
        [InlineData("Chat", false)]
        [InlineData(null, false)]
        public void MatchesNamesContainingAChosenProgram(string app, bool expected)
        {
            // Entries are trimmed and matched case-insensitively, and the name must contain one;
            // blank entries are skipped, or an empty one would be contained in "Chat".
            Assert.Equal(expected, new AlertSettings { Apps = new[] { " ChatGPT ", "", "  " } }.Matches(app));
        }

        static void Post(string folder, string name, string app, params string[] texts)
        {
            // With no time field the listener takes the file's write time as CreationTime; the
            // file name gives the id.
            File.WriteAllText(Path.Combine(folder, name + ".json"), new JavaScriptSerializer().Serialize(new { app, texts }));
        }

        static Alert[] Alerts(AlertQueue queue)
        {
            // The object Since returns exposes its alerts through a notifications property, read
            // by reflection.
            object since = queue.Since(0);
            return (Alert[])since.GetType().GetProperty("notifications").GetValue(since);
        }

        static void Until(Func<bool> done)
        {
            // Every 20 ms, for up to 15 seconds, DoEvents delivers timer messages and then the
            // continuations posted to the pump run, all on this thread.
            for (var limit = DateTime.UtcNow.AddSeconds(15); !done(); Thread.Sleep(20))
            {
                Assert.True(DateTime.UtcNow < limit, "timed out");
                Application.DoEvents();
                for (SendOrPostCallback next; pump.Work.TryDequeue(out next);) next(null);
            }
        }

        static readonly Pump pump = new Pump();

        sealed class Pump : SynchronizationContext
        {
            public readonly ConcurrentQueue<SendOrPostCallback> Work = new ConcurrentQueue<SendOrPostCallback>();
            /// <summary>
            /// Queues work for Until instead of running it; the wrapper binds state, which is why
            /// Until passes null.
            /// </summary>
            public override void Post(SendOrPostCallback callback, object state) { Work.Enqueue(_ => callback(state)); }
        }
    }
}
