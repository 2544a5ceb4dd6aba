/*
 * Reads an optional display size and density, launches the app's main activity through the Driver,
 * then reads standard input until it ends. Each line that is not blank and does not start with '#'
 * is echoed, split into ';'-separated actions, and handed to Perform inside one Quickly call. Any
 * exception is printed as an error and the loop goes on. After every line, the driver's window
 * list is compared with the one before to report windows that closed or appeared. Numbers are
 * parsed in the invariant culture, so '.' is always the decimal separator.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Android.StandIn;

using Pelvevex.Android;

namespace Pelvevex.Example
{
    /// <summary>
    /// Does the host's part: launches MainActivity on the Android stand-in with a data folder and a
    /// display, then reads one user action a line from standard input and prints what it brought.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Printed on bad arguments and again for any action word Perform does not know.
        /// </summary>
        const string Usage = @"actions, one a line:
  tap NAME[/i/j]      tap a view by id name or text, then child indices
  tap X Y             tap the topmost canvas
  down|move|up P X Y  finger P on the topmost canvas
  drag X1 Y1 X2 Y2    one finger from (X1, Y1) to (X2, Y2)
  seek NAME VALUE     move a slider
  switch NAME on|off  set a switch
  type NAME TEXT      type into a text field
  ok | cancel         press the dialog's button
  back | pause | resume
  pick FILE           pick a file in the chooser
  wait MS             hold still for MS milliseconds
  screenshot FILE     save the topmost canvas's last frame as PNG
  screen | toasts     list what is on screen, or the toasts so far
Actions on one line separated by ';' are done before the app catches up.";

        static int Main(string[] args)
        {
            // One argument is the data folder alone, and four add the display size; any other
            // count exits with 2.
            if (args.Length != 1 && args.Length != 4)
            {
                Console.Error.WriteLine("usage: Pelvevex.Example DATA_FOLDER [WIDTH HEIGHT DENSITY]");
                Console.Error.WriteLine(Usage);
                return 2;
            }
            // The defaults are 1280 x 800 at density 1. Text that does not parse here throws
            // outside the try, which ends the program.
            int width = args.Length > 1 ? int.Parse(args[1]) : 1280;
            int height = args.Length > 1 ? int.Parse(args[2]) : 800;
            float density = args.Length > 1 ? float.Parse(args[3], CultureInfo.InvariantCulture) : 1;

            Driver driver = Driver.Launch(typeof(MainActivity).Assembly, args[0], width, height, density);
            IReadOnlyList<string> windows = driver.Windows;
            Console.WriteLine("started: " + string.Join(", ", windows));

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Splitting on spaces only lets blank lines and '#' comments be skipped before
                // they are echoed.
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0 || words[0].StartsWith("#"))
                {
                    continue;
                }
                Console.WriteLine("> " + line.Trim());
                try
                {
                    // Actions on one line, separated by ';', are done before the app catches up.
                    driver.Quickly(() =>
                    {
                        // The raw line is split, so "seek brush_size 40; back" gives two actions.
                        // A failing action throws out of this loop, and the actions after it on
                        // that line are not done.
                        foreach (string action in line.Split(';', StringSplitOptions.RemoveEmptyEntries))
                        {
                            Perform(driver, action.Split(' ', StringSplitOptions.RemoveEmptyEntries), action);
                        }
                    });
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                }
                IReadOnlyList<string> now = driver.Windows;
                // A set difference: going from [Main] to [Main, Dialog] prints only "shown:
                // Dialog".
                foreach (string closed in windows.Except(now))
                {
                    Console.WriteLine("closed: " + closed);
                }
                foreach (string shown in now.Except(windows))
                {
                    Console.WriteLine("shown: " + shown);
                }
                // The next line is compared with the state after this one, not with the state at
                // start.
                windows = now;
            }
            return 0;
        }

        static void Perform(Driver driver, string[] words, string line)
        {
            switch (words[0])
            {
                // This guarded case must come before the plain "tap", so "tap 100 200" is read as
                // coordinates while "tap Save" or "tap items/0/2" is read as a view.
                case "tap" when words.Length == 3 && IsNumber(words[1]) && IsNumber(words[2]):
                    driver.Tap(Number(words[1]), Number(words[2]));
                    break;
                case "tap":
                    // Cutting the trimmed text after "tap " keeps spaces inside a name or text
                    // that spans several words.
                    driver.Tap(line.Trim().Substring(4));
                    break;
                case "down":
                    // Too few words throw IndexOutOfRangeException, which Main prints as an error.
                    driver.Down(int.Parse(words[1]), Number(words[2]), Number(words[3]));
                    break;
                case "move":
                    driver.Move(int.Parse(words[1]), Number(words[2]), Number(words[3]));
                    break;
                case "up":
                    driver.Up(int.Parse(words[1]), Number(words[2]), Number(words[3]));
                    break;
                case "drag":
                    driver.Drag(Number(words[1]), Number(words[2]), Number(words[3]), Number(words[4]));
                    break;
                case "seek":
                    driver.Seek(words[1], int.Parse(words[2]));
                    break;
                case "switch":
                    // Any word other than "on" turns the switch off.
                    driver.Switch(words[1], words[2] == "on");
                    break;
                case "type":
                    // The words after the field name are joined by single spaces, so runs of
                    // spaces in the text collapse.
                    driver.Type(words[1], string.Join(" ", words.Skip(2)));
                    break;
                case "ok":
                case "cancel":
                    driver.PressDialogButton(words[0] == "ok");
                    break;
                case "back":
                    driver.Back();
                    break;
                case "pick":
                    // Cutting after "pick " keeps spaces in the file path.
                    driver.Pick(line.Trim().Substring(5));
                    break;
                case "pause":
                    driver.Pause();
                    break;
                case "resume":
                    driver.Resume();
                    break;
                case "wait":
                    driver.Wait(int.Parse(words[1]));
                    break;
                case "screenshot":
                    driver.SaveFrame(words[1]);
                    Console.WriteLine("saved: " + words[1]);
                    break;
                case "screen":
                    Console.Write(driver.DescribeScreen());
                    break;
                case "toasts":
                    Console.WriteLine(string.Join(Environment.NewLine, driver.Toasts));
                    break;
                default:
                    Console.WriteLine(Usage);
                    break;
            }
        }

        static bool IsNumber(string word)
        {
            // NumberStyles.Float also accepts signs and exponents such as "-5" or "1e3".
            return float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        }

        static float Number(string word)
        {
            // Throws FormatException on text that is not a number; Main reports it as an error.
            return float.Parse(word, CultureInfo.InvariantCulture);
        }
    }
}
