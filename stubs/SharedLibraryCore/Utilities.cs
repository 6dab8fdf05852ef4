// Stand-in for the host program's SharedLibraryCore, written from the plug-in's calls: console prompts and the host's own client.
using SharedLibraryCore.Database.Models;

namespace SharedLibraryCore
{
    public static class Utilities
    {
        public static int PromptInt(string question, string description, int min, int max, int defaultValue)
        {
            while (true)
            {
                string answer = Prompt(question, description, $"{min}-{max}", defaultValue.ToString());
                if (string.IsNullOrWhiteSpace(answer))
                    return defaultValue;
                if (int.TryParse(answer, out int value) && value >= min && value <= max)
                    return value;
            }
        }

        public static bool PromptBool(string question, string description, bool defaultValue)
        {
            string answer = Prompt(question, description, "y/n", defaultValue ? "y" : "n");
            return string.IsNullOrWhiteSpace(answer) ? defaultValue : answer.Trim().ToLower().StartsWith("y");
        }

        public static string PromptString(string question, string description, string defaultValue)
        {
            string answer = Prompt(question, description, null, defaultValue);
            return string.IsNullOrEmpty(answer) ? defaultValue : answer;
        }

        private static string Prompt(string question, string description, string range, string defaultValue)
        {
            Console.WriteLine(description == null ? question : $"{question} {description}");
            Console.Write(range == null ? $"[{defaultValue}]: " : $"({range}) [{defaultValue}]: ");
            return Console.ReadLine();
        }

        public static EFClient IW4MAdminClient(Server server) => new EFClient
        {
            Name = "Host",
            Level = EFClient.Permission.Console,
            CurrentServer = server
        };
    }
}
