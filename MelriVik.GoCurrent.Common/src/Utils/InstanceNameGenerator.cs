/*
 * Makes random two-word names by joining two different entries of a fixed word list with a hyphen.
 */
using System;

namespace MelriVik.GoCurrent.Common.Utils
{
    public class InstanceNameGenerator
    {
        /// <summary>
        /// One generator is shared by all calls, so names drawn in quick succession do not come
        /// from the same seed.
        /// </summary>
        private static readonly Random Random = new Random();

        /// <summary>
        /// Generate needs at least two entries here, or its retry loop never ends.
        /// </summary>
        private static readonly string[] Names = {"saupe","shrop","clymp","ficle","pebar","jorax","luffi","nitri","hyelo","ullor","jugan","modia","phism","ravit","yaurt","porsh","paino","snapi",
            "oculu","jimet","srupla","epsusc","cransp","moquit","hokari","coroar","dhysmo","grutor","abwomm","movera","hafter","usulus","aervab","jocysa","famolo","eclect","fableb","rerect",
            "biffer","fubria","ulotcro","gyrater","outorkp","lamocal","paxiact","enogeni","aberaym","kagicip","baurant","aishbro","daronou","kukooto","kaurell","otomile","gisipin","aphamis","needirr",
            "feolith","nigible","bodylec"};

        public static string Generate()
        {
            //Select first word
            int i1 = Random.Next(0, Names.Length);

            //Select second word, if same as first one, try again
            int i2 = Random.Next(0, Names.Length);
            // Redraws until the indices differ: for example i1=3 and i2=3 is redrawn until i2=7,
            // giving "ficle-nitri". The same name can still come back on a later call.
            while (i1 == i2)
            {
                i2 = Random.Next(0, Names.Length);
            }

            return Names[i1] + "-" + Names[i2];
        }
    }
}
