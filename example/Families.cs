using System;

namespace Example
{
    public static class Families
    {
        public static int Run(string family, string[] args)
        {
            Console.WriteLine("unknown example: " + family);
            return 2;
        }
    }
}
