// Stand-in for a real SMTP server: a sink on 127.0.0.1 built on the SmtpServer package. It takes
// plain connections, offers AUTH PLAIN and LOGIN for the one username and password it is started
// with, refuses all others, and prints and keeps each message it receives.
// Start: dotnet run --project stubs/SmtpSink -- <port> <username> <password>
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using MimeKit;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.ComponentModel;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace SmtpSink
{
    public record ReceivedMessage(string Sender, List<string> Recipients, MimeMessage Message);

    public class Sink : MessageStore
    {
        public List<ReceivedMessage> Messages { get; } = new();

        public Task Running { get; private set; } = Task.CompletedTask;

        public static async Task Main(string[] args)
        {
            var sink = Start(int.Parse(args[0]), args[1], args[2], CancellationToken.None);
            Console.WriteLine($"SMTP sink listening on 127.0.0.1:{args[0]}");
            await sink.Running;
        }

        public static Sink Start(int port, string username, string password, CancellationToken cancellationToken)
        {
            var options = new SmtpServerOptionsBuilder()
                .ServerName("localhost")
                .Endpoint(builder => builder
                    .Endpoint(new IPEndPoint(IPAddress.Loopback, port))
                    .AllowUnsecureAuthentication(true)
                    .AuthenticationRequired(true))
                .Build();

            var sink = new Sink();
            var services = new ServiceProvider();
            services.Add(sink);
            services.Add(new DelegatingUserAuthenticator((user, pass) => user == username && pass == password));
            sink.Running = new SmtpServer.SmtpServer(options, services).StartAsync(cancellationToken);
            return sink;
        }

        public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            using var stream = new MemoryStream(buffer.ToArray());
            var message = await MimeMessage.LoadAsync(stream, cancellationToken);
            var received = new ReceivedMessage(transaction.From.AsAddress(), transaction.To.Select(to => to.AsAddress()).ToList(), message);
            lock (Messages)
            {
                Messages.Add(received);
            }

            Console.WriteLine($"MAIL FROM: {received.Sender}\nRCPT TO: {string.Join(", ", received.Recipients)}");
            Console.WriteLine($"From: {message.From}\nTo: {message.To}\nCc: {message.Cc}\nSubject: {message.Subject}");
            Console.WriteLine($"{message.HtmlBody ?? message.TextBody}\n");
            // Answers Ok to every message that parses and only keeps it in Messages, whereas a
            // real SMTP server would deliver or relay it onward.
            return SmtpResponse.Ok;
        }
    }
}
