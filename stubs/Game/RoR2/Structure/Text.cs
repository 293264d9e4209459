// Stand-in for RoR2's Language (a token store), Chat (printed as "[Chat] text") and console commands ([ConCommand] methods run by RoR2.Console.Run).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace RoR2
{
    public partial class Language
    {
        public static readonly Language english = new Language();
        readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public void SetStringByToken(string token, string localizedString) => strings[token] = localizedString;

        public static string GetString(string token) => token != null && english.strings.TryGetValue(token, out string text) ? text : token;

        public static string GetStringFormatted(string token, params object[] args) => string.Format(GetString(token), args);
    }

    public static partial class Chat
    {
        public partial class SimpleChatMessage
        {
            public string baseToken;
            public string[] paramTokens;

            public string ConstructChatString() => Language.GetStringFormatted(baseToken, paramTokens ?? new object[0]);
        }

        public static void AddMessage(string message) => System.Console.Out.WriteLine("[Chat] " + message);

        public static void SendBroadcastChat(SimpleChatMessage message) => AddMessage(message.ConstructChatString());
    }

    [Flags]
    public enum ConVarFlags { None = 0, ExecuteOnServer = 1, SenderMustBeAdmin = 2 }

    [AttributeUsage(AttributeTargets.Method)]
    public partial class ConCommandAttribute : Attribute
    {
        public string commandName;
    }

    public partial struct ConCommandArgs
    {
        public List<string> userArgs;
        public CharacterMaster senderMaster;

        public int Count => userArgs.Count;
        public string this[int i] => userArgs[i];
    }

    public partial class Console
    {
        public static void Run(string line)
        {
            List<string> words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (words.Count == 0) return;
            string name = words[0];
            words.RemoveAt(0);
            var players = PlayerCharacterMasterController.instances;
            var args = new ConCommandArgs { userArgs = words, senderMaster = players.Count > 0 ? players[0].master : null };
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly != typeof(Console).Assembly && !assembly.GetReferencedAssemblies().Any(r => r.Name == typeof(Console).Assembly.GetName().Name)) continue;
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type type in types)
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                        if (method.GetCustomAttribute<ConCommandAttribute>()?.commandName == name)
                        {
                            // The command runs at once with no check of ConVarFlags such as
                            // ExecuteOnServer or SenderMustBeAdmin, which the game's own console
                            // applies before it runs a command.
                            method.Invoke(null, new object[] { args });
                            return;
                        }
            }
            System.Console.Out.WriteLine("Unknown command: " + name);
        }
    }
}
