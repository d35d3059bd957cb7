using System;
using System.IO;
using System.Linq;

namespace Updater
{
    class AgencyId
    {
        string GetSeatKey(long clientID, int users)
        {
            const int OFFSET = 48;    //Offset for numbers starting at '0'.

            char[] charSetA = "A3M9WXVF2Y".ToCharArray();
            char[] charSetT = "TJ57E8LP4C".ToCharArray();

            DateTime now = DateTime.Now;
            Random rand = new Random(Environment.TickCount);

            int checkSum = 0;

            char[] clientChars = $"{now.Day % 10}{clientID:00000000}{users:00000}".ToCharArray();
            for (int i = 0; i < clientChars.Length; i++)
            {
                clientChars[i] = charSetT[clientChars[i] - OFFSET];
                if (clientChars[i] == 'T')
                {
                    int randPos = rand.Next(0, 9);
                    clientChars[i] = charSetA[randPos];
                }

                if (Char.IsDigit(clientChars[i]))
                {
                    checkSum += clientChars[i] - OFFSET;
                }
                else
                {
                    checkSum += (i + 1);
                }
            }

            return new string(clientChars.Prepend((char)(checkSum % 10 + OFFSET)).ToArray());
        }

        public void Set(long clientId)
        {
            string value = GetSeatKey(clientId, 500);

            File.WriteAllText(Path.Combine(AgencyFolder.Client, "seatkey.dat"), value);
        }
    }
}
