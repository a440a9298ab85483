/*
 * A command-line client that checks a command and its arguments against a fixed table, then sends
 * them as one text message over TCP to port 11000 on the local machine. Main passes the arguments
 * to StartClient. StartClient finds the lowercased first argument in allowedCommands, checks the
 * parameter count and runs the row's optional checker. Only when all of these pass does it
 * connect. It joins the arguments with spaces, quoting any that contain a space, adds "<EOF>",
 * encodes the result as UTF-8 and sends it. Failures print help or exception text, and nothing is
 * reported back to the caller.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.IO;

namespace MegaDriveDrawSocketApp
{
    class Program
    {
        /// <summary>
        /// One row of the command table. The count excludes the command name itself. A null checker
        /// means only the count is tested.
        /// </summary>
        public class Command
        {
            public string commandName { get; set; }
            public int numberOfParameters { get; set; }
            public TestArguments checkArguments { get; set; }
        }

        /// <summary>
        /// Checkers get the full argument array with the command name at index 0, so parameters
        /// start at index 1. forCommandIndex is the table row being tested; none of the checkers
        /// shown read it.
        /// </summary>
        public delegate bool TestArguments(String [] arguments, int forCommandIndex);

        /// <summary>
        /// StartClient stops at the first row whose name matches, so each name must appear only
        /// once.
        /// </summary>
        private static Command[] allowedCommands = {
            new Command() { commandName = "setmode", numberOfParameters = 1, checkArguments = null },
            new Command() { commandName = "clear", numberOfParameters = 1, checkArguments = null },
            new Command() { commandName = "updatepalette", numberOfParameters = 17, checkArguments = TestPaletteArguments },
            new Command() { commandName = "drawsprite", numberOfParameters = 4, checkArguments = TestDrawSpriteArguments },
            new Command() { commandName = "drawanimation", numberOfParameters = 4, checkArguments = TestDrawAnimationArguments },
            new Command() { commandName = "toggleanimation", numberOfParameters = 1, checkArguments = null },
            new Command() { commandName = "advanceframe", numberOfParameters = 2, checkArguments = null },
            new Command() { commandName = "setbackgroundcolour", numberOfParameters = 1, checkArguments = null }
        };

        /// <summary>
        /// StartClient calls this only after confirming 17 parameters (18 array entries), so
        /// indexes 1 to 17 are always present here.
        /// </summary>
        public static bool TestPaletteArguments(String[] arguments, int forCommandIndex)
        {
            int iTestVal;

            if (!Int32.TryParse(arguments[1], out iTestVal) || iTestVal < 0 || iTestVal > 3)
            {
                return false;
            }

            // Indexes 2 to 17 are the 16 colour entries. Each must parse to 0–777 and contain no
            // character above '7'. For example, "708" is within the numeric range but is rejected
            // by the digit test because '8' > '7'.
            for (int i = 2; i < arguments.Length; i++)
            {
                // values are in RGB of 0-777, each digit 0-7
                if (!Int32.TryParse(arguments[i], out iTestVal) || iTestVal < 0 || iTestVal > 777 || arguments[i].Any(c => c > '7'))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Checks only that the image path in args[1] exists. The layer, frame index and frame
        /// count are passed on without checking.
        /// </summary>
        public static bool TestDrawSpriteArguments(String[] arguments, int forCommandIndex)
        {
            if (!File.Exists(arguments[1]))
            {
                return false;
            }

            return true;
        }

        public static bool TestDrawAnimationArguments(String[] arguments, int forCommandIndex)
        {
            // The extension is lowercased before comparing, so "anim.JSON" is accepted as long as
            // the file exists.
            String sExtension = Path.GetExtension(arguments[1]);

            // is it json?
            if (!sExtension.ToLower().Equals(".json") || !File.Exists(arguments[1]))
            {
                return false;
            }
            return true;
        }

        public static void StartClient(String [] args)
        {
            // Lowercasing makes matching case-insensitive, so "Clear" finds the "clear" row.
            String sCommand = args[0].ToLower();
            bool validCommand = false;

            for (int i = 0; i < allowedCommands.Length; i++)
            {
                if (allowedCommands[i].commandName.Equals(sCommand)) {
                    // args.Length - 1 excludes the command name. For example, "clear 0" has length
                    // 2, which gives the single parameter "clear" expects.
                    if (allowedCommands[i].numberOfParameters == args.Length - 1)
                    {
                        // The null test comes first and short-circuits, so a row without a checker
                        // is never invoked.
                        if (allowedCommands[i].checkArguments == null || allowedCommands[i].checkArguments(args, i))
                        {
                            validCommand = true;
                        }
                        else
                        {
                            validCommand = false;
                        }
                    }
                    else
                    {
                        // After this count message, the generic "Invalid command" message and the
                        // help text are also printed below.
                        Console.WriteLine("Incorrect number of arguments speficied. You specified " + (args.Length - 1) + " arguments. Expected " + allowedCommands[i].numberOfParameters + ".");
                        validCommand = false;
                    }
                    // Stops after the first name match, whether or not it validated. An unknown
                    // name never matches, so validCommand stays false.
                    break;
                }
            }

            if (!validCommand)
            {
                Console.WriteLine("Invalid command specified");
                ShowHelp();
                return;
            }

            try
            {
                // Connect to a Remote server
                // Get Host IP Address that is used to establish a connection
                // If a host has multiple addresses, you will get a list of addresses
                IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
                // Uses the first address that the lookup of the local host name returns, which may
                // be IPv4 or IPv6. The socket is created with that address's family, so the two
                // always agree.
                IPAddress ipAddress = host.AddressList[0];
                IPEndPoint remoteEP = new IPEndPoint(ipAddress, 11000);

                // Create a TCP/IP  socket.
                Socket sender = new Socket(ipAddress.AddressFamily,
                    SocketType.Stream, ProtocolType.Tcp);

                // Connect the socket to the remote endpoint. Catch any errors.
                try
                {
                    // Connect to Remote EndPoint
                    sender.Connect(remoteEP);

                    Console.WriteLine("Connected to System Tray App.");

                    // append all arguments together by a space to send to the System Tray App to handle the command.
                    StringBuilder sb = new StringBuilder(1024);
                    // For example, {"drawsprite", "my pic.png", "0", "0", "1"} becomes: drawsprite
                    // "my pic.png" 0 0 1 <EOF>. A space always follows each argument, including
                    // the last one before the marker.
                    for (int i = 0; i < args.Length; i++)
                    {
                        if (args[i].Contains(" "))
                        {
                            sb.Append("\"");
                            sb.Append(args[i]);
                            sb.Append("\"");
                        }
                        else
                        {
                            sb.Append(args[i]);
                        }
                        sb.Append(" ");
                    }
                    // The literal marker ends the message text. It is sent in the same buffer as
                    // the arguments.
                    sb.Append("<EOF>");

                    // Encode the data string into a byte array.
                    byte[] msg = Encoding.UTF8.GetBytes(sb.ToString());

                    // Send the data through the socket.
                    sender.Send(msg);

                    // Release the socket.
                    sender.Shutdown(SocketShutdown.Both);
                    // The finally block below closes the socket again, so every path through the
                    // inner try ends with Close.
                    sender.Close();

                    Console.WriteLine("Done!");

                }
                catch (ArgumentNullException ane)
                {
                    // Only connection, sending and shutdown errors reach these handlers. Each
                    // prints the exception and returns normally.
                    Console.WriteLine("ArgumentNullException : {0}", ane.ToString());
                }
                catch (SocketException se)
                {
                    Console.WriteLine("SocketException : {0}", se.ToString());
                }
                catch (Exception e)
                {
                    Console.WriteLine("Unexpected exception : {0}", e.ToString());
                }
                finally
                {
                    sender.Close();
                }

            }
            catch (Exception e)
            {
                // Catches failures from the host lookup and socket construction, which happen
                // before the inner try starts.
                Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// The help text is fixed and not generated from allowedCommands, so a new or changed
        /// command needs an edit in both places.
        /// </summary>
        private static void ShowHelp()
        {
            Console.WriteLine("Valid commands:");
            Console.WriteLine("clear               - Clears the foreground object or background object. Has 1 additional parameter: 0 = foreground, 1 = background.");
            Console.WriteLine("updatepalette       - Updates the palette to a new one. Has 17 additional parameters. The first is the palette index to update (0-3).");
            Console.WriteLine("                         To update the sprite being viewed update palette index 1. The background tiles use palette index 2.");
            Console.WriteLine("                         Then the 16 colours in the palette follow in three numbers for RGB between 0 and 7,");
            Console.WriteLine("                         for example 000 is black, 777 is white.");
            Console.WriteLine("drawsprite          - Sends an object to be viewed on the Mega Drive. Image to be sent must be 16 colours PNG or BMP.");
            Console.WriteLine("                         Palette is ignored, and must be sent separately. Has 4 additional parameters: <png/bmp image location>,");
            Console.WriteLine("                         0 = foreground, 1 = background, <default frame index to show>, <number of frames to be sent>.");
            Console.WriteLine("drawanimation       - Sends an aseprite json + png file export to be viewed on the Mega Drive, which may include");
            Console.WriteLine("                         multiple frames of animation. Exported JSON file must be in ARRAY format.");
            Console.WriteLine("                         Image to be sent must be 16 colours PNG. Palette is ignored, and must be sent separately.");
            Console.WriteLine("                         Has 4 additional parameters: <json export file location>, 0 = foreground, 1 = background,");
            Console.WriteLine("                         <initial frame index to display>, <number of frames to be sent>.");
            Console.WriteLine("toggleanimation     - Toggles to play the animation sent by Aseprite or to pause it.");
            Console.WriteLine("                         Has 1 additional parameter - 0 = foreground, 1 = background.");
            Console.WriteLine("advanceframe        - Advance or go back one frame of animation to view. 2 additional parameters:");
            Console.WriteLine("                         0 = foreground, 1 = background. 1 = go forward, 0 = go backwards.");
            Console.WriteLine("setbackgroundcolour - Set the background colour for the Mega Drive. 1 additional parameter, palette entry index (0-63).");
        }

        /// <summary>
        /// Main returns void, so success and failure are only visible in the console output.
        /// Running with no arguments prints the help text without trying to connect.
        /// </summary>
        static void Main(string[] args)
        {
            Console.WriteLine("Mega Drive System Tray App Socket Communicator Version 0.1");
            if (args.Length > 0)
            {
                StartClient(args);
            }
            else
            {
                Console.WriteLine("No command specified!");
                ShowHelp();
            }
        }
    }
}
