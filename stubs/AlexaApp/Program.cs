// Stand-in for the Alexa UWP app (A4PC) on Linux: the host that starts the desktop extension.
// It provides the app service ComAmazonAlexaCore, records its process id in its local settings,
// starts the extension under Mono and then reads commands from standard input:
//   <MessageName> [json]   send that message to the extension and print the response
//   close                  close the app service connection (the extension reconnects)
//   quit                   exit (also at the end of input)
// Every request from the extension is printed and answered {"IsSuccessful":true}.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;
using Windows.Storage;

namespace AlexaApp
{
    internal static class Program
    {
        private const string DefaultFamilyName = "Amazon.Alexa_a4pc";
        private const string AppServiceName = "ComAmazonAlexaCore";
        private const string ConnectionTestMessage = "CONNECTION_TEST_MESSAGE";

        private static readonly object ConnectionGate = new object();
        private static AppServiceConnection current;
        private static string extensionPath;
        private static List<Type> messageTypes;

        private static int Main(string[] args)
        {
            string familyName = Environment.GetEnvironmentVariable("PACKAGE_FAMILY_NAME");
            if (string.IsNullOrEmpty(familyName))
            {
                familyName = DefaultFamilyName;
                Environment.SetEnvironmentVariable("PACKAGE_FAMILY_NAME", familyName);
            }

            extensionPath = args.Length > 0
                ? Path.GetFullPath(args[0])
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Alexa.DesktopExtension.exe");
            if (!File.Exists(extensionPath))
            {
                Console.Error.WriteLine($"extension not found: {extensionPath}");
                return 1;
            }

            // Storing a setting creates the package folder: the app is then installed.
            ApplicationData.Current.LocalSettings.Values["processId"] = Process.GetCurrentProcess().Id;

            using (var provider = new AppServiceProvider(familyName, AppServiceName))
            {
                provider.ConnectionReceived += OnConnectionReceived;
                provider.Start();
                StartExtension();
                ReadCommands();
            }

            return 0;
        }

        private static void StartExtension()
        {
            // PACKAGE_FAMILY_NAME is set in this process's environment, which the extension inherits.
            var extension = new Process
            {
                StartInfo = new ProcessStartInfo("mono", "\"" + extensionPath + "\"") { UseShellExecute = false },
                EnableRaisingEvents = true,
            };
            extension.Exited += (sender, e) => Console.WriteLine($"extension exited (code {extension.ExitCode})");
            extension.Start();
        }

        private static void OnConnectionReceived(AppServiceConnection connection)
        {
            connection.RequestReceived += OnRequestReceived;
            connection.ServiceClosed += (sender, e) =>
            {
                lock (ConnectionGate)
                {
                    if (current == sender)
                    {
                        current = null;
                    }
                }

                Console.WriteLine("connection closed");
            };

            lock (ConnectionGate)
            {
                current = connection;
            }

            Console.WriteLine("connected");
        }

        private static void OnRequestReceived(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
        {
            ValueSet request = args.Request.Message;
            request.TryGetValue("MessageType", out object messageType);
            var response = new ValueSet();
            if (!ConnectionTestMessage.Equals(messageType))
            {
                request.TryGetValue("Message", out object message);
                Console.WriteLine($"request: {messageType} {message}");
                response.Add("Response", new JObject { ["IsSuccessful"] = true }.ToString(Formatting.None));
            }

            args.Request.SendResponseAsync(response).AsTask().Wait();
        }

        private static void ReadCommands()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                {
                    continue;
                }

                if (line == "quit")
                {
                    return;
                }

                if (line == "close")
                {
                    Close();
                    continue;
                }

                int space = line.IndexOfAny(new[] { ' ', '\t' });
                string name = space < 0 ? line : line.Substring(0, space);
                string json = space < 0 ? "{}" : line.Substring(space + 1).Trim();
                Send(name, json);
            }
        }

        private static void Close()
        {
            AppServiceConnection connection;
            lock (ConnectionGate)
            {
                connection = current;
                current = null;
            }

            if (connection == null)
            {
                Console.WriteLine("not connected");
                return;
            }

            connection.Dispose();
        }

        private static void Send(string name, string json)
        {
            string typeName = MessageTypeName(name);
            if (typeName == null)
            {
                Console.WriteLine($"unknown message {name}");
                return;
            }

            try
            {
                JToken.Parse(json);
            }
            catch (JsonException exception)
            {
                Console.WriteLine($"invalid json: {exception.Message}");
                return;
            }

            AppServiceConnection connection;
            lock (ConnectionGate)
            {
                connection = current;
            }

            if (connection == null)
            {
                Console.WriteLine("not connected");
                return;
            }

            var message = new ValueSet { { "MessageType", typeName }, { "Message", json } };
            AppServiceResponse response = connection.SendMessageAsync(message).AsTask().Result;
            if (response.Status != AppServiceResponseStatus.Success)
            {
                Console.WriteLine($"response failed: {response.Status}");
            }
            else if (response.Message.TryGetValue("Response", out object body))
            {
                Console.WriteLine($"response: {body}");
            }
            else
            {
                Console.WriteLine("response: (empty)");
            }
        }

        /// <summary>The full name of the extension's message type with this name; a full name is taken as is.</summary>
        private static string MessageTypeName(string name)
        {
            if (name.Contains("."))
            {
                return name;
            }

            if (messageTypes == null)
            {
                messageTypes = ReadMessageTypes();
            }

            return messageTypes.FirstOrDefault(type => type.Name == name)?.FullName;
        }

        private static List<Type> ReadMessageTypes()
        {
            return Assembly.LoadFrom(extensionPath).GetTypes().Where(IsCoreMessage).ToList();
        }

        private static bool IsCoreMessage(Type type)
        {
            for (Type baseType = type.BaseType; baseType != null; baseType = baseType.BaseType)
            {
                if (baseType.Name == "CoreMessage")
                {
                    return true;
                }
            }

            return false;
        }
    }
}
