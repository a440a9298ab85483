/*
 * Runs the program's entry point in-process and checks both what it prints and what it sends over
 * TCP. Run swaps the process-wide Console.Out for a StringWriter. Send first starts a TcpListener
 * on the same address and port 11000 that the stub tray app uses, so the program's connection
 * waits in the backlog until Run returns and is then read to the end. AssertRefused checks that a
 * command is rejected with usage text and that nothing connected.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using Xunit;

namespace MegaDriveDrawSocketApp.Tests
{
    // Every test here swaps Console.Out and most bind port 11000, so they stay in one class and never run at once.
    public class ProgramTests
    {
        private static string Run(params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                // Wrapping args in an object array makes it the entry point's single string[]
                // parameter; passed bare, it would be spread out as several arguments.
                typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                // Restored even when the entry point throws, so later tests don't write into this
                // test's StringWriter.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        // Runs the program with a tray app listening; received is null when nothing connected.
        private static (string output, string received) Send(params string[] args)
        {
            TcpListener listener = new TcpListener(Dns.GetHostEntry(Dns.GetHostName()).AddressList[0], 11000);
            listener.Start();
            try
            {
                string output = Run(args);
                // Run has already returned, so a connection that is not pending by now will never
                // come.
                if (!listener.Pending())
                {
                    return (output, null);
                }
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    // ReadToEnd blocks until the program closes its end, so the whole message,
                    // including the trailing marker, is compared.
                    return (output, new StreamReader(client.GetStream(), Encoding.UTF8).ReadToEnd());
                }
            }
            finally
            {
                // Frees port 11000 even when an assertion fails, so the next test can bind it.
                listener.Stop();
            }
        }

        private static string AssertRefused(params string[] args)
        {
            (string output, string received) = Send(args);
            Assert.Contains("Invalid command specified", output);
            Assert.Contains("Valid commands:", output);
            Assert.Null(received);
            return output;
        }

        [Fact]
        public void Help()
        {
            string output = Run();
            Assert.Contains("No command specified!", output);
            Assert.Contains("Valid commands:", output);

            AssertRefused("drawline", "0");
            Assert.Contains("Incorrect number of arguments speficied. You specified 0 arguments. Expected 1.", AssertRefused("clear"));
        }

        [Fact]
        public void PlainCommandIsSent()
        {
            (string output, string received) = Send("clear", "1");
            Assert.Equal("clear 1 <EOF>", received);
            Assert.Contains("Connected to System Tray App.", output);
            Assert.Contains("Done!", output);
        }

        [Fact]
        public void UpdatePalette()
        {
            // Builds 18 arguments: the command, "3", "0" and fifteen "777" values.
            string[] args = new[] { "updatepalette", "3", "0" }.Concat(Enumerable.Repeat("777", 15)).ToArray();
            Assert.Equal(string.Join(" ", args) + " <EOF>", Send(args).received);

            args[1] = "4";
            AssertRefused(args);
            args[1] = "0";
            // Index 17 is the last of the fifteen values; a digit 8 there must refuse the command.
            args[17] = "778";
            AssertRefused(args);
            args[17] = "white";
            AssertRefused(args);
        }

        [Fact]
        public void DrawSprite()
        {
            // The folder name contains a space, so the expected line quotes the sprite path.
            string folder = Directory.CreateTempSubdirectory("mega drive ").FullName;
            try
            {
                // The non-ASCII character checks that the path crosses the socket intact in UTF-8.
                string image = Path.Combine(folder, "sprité.png");
                // An empty file is enough, since only a missing file is expected to be refused.
                File.WriteAllText(image, "");
                Assert.Equal("drawsprite \"" + image + "\" 0 0 1 <EOF>", Send("drawsprite", image, "0", "0", "1").received);

                AssertRefused("drawsprite", Path.Combine(folder, "missing.png"), "0", "0", "1");
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void DrawAnimation()
        {
            string folder = Directory.CreateTempSubdirectory("megadrive").FullName;
            try
            {
                string json = Path.Combine(folder, "walk.JSON");
                string image = Path.Combine(folder, "walk.png");
                File.WriteAllText(json, "");
                File.WriteAllText(image, "");
                // This folder has no space, so the path is sent unquoted, and the upper-case
                // extension is accepted.
                Assert.Equal("drawanimation " + json + " 1 0 4 <EOF>", Send("drawanimation", json, "1", "0", "4").received);

                // A png path is refused for drawanimation even though the file exists.
                AssertRefused("drawanimation", image, "1", "0", "4");
                AssertRefused("drawanimation", Path.Combine(folder, "run.json"), "1", "0", "4");
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void NoTrayAppListening()
        {
            string output = Run("clear", "0");
            // With no listener the program prints the exception instead of throwing, or Run would
            // fail the test.
            Assert.Contains("SocketException", output);
            Assert.DoesNotContain("Done!", output);
        }
    }
}
