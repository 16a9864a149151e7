/*
 * Builds data model objects filled with random values for use as test data: devices, operators,
 * containers, capillaries, and measurements with synthetic traces. All randomness comes from
 * HelperMethods, which share a single Random instance seeded from the clock. GenerateRandomMst
 * attaches a capillary and device that the caller supplies, so those are created first.
 */
using System;
using System.Linq;
using System.Text;
using PririVik.Renletia.DataModel;
using PririVik.Renletia.DataModel.Types;

namespace PririVik.Renletia.Helper.Randomizer
{
    public static class ExtensionMethods
    {
        public static tDevice GenerateRandomDev()
        {
            // The constructor argument is 12 characters drawn from the hex character set; the
            // other strings are uppercase letters.
            return new tDevice(HelperMethods.RandomStringHex(12))
                                      {
                                          Caption = HelperMethods.RandomString(10),
                                          DeviceType = sDeviceType.DeviceTypes.NT115pico,
                                          SerialNumber = HelperMethods.RandomString(20)
                                      };
        }

        public static tOperator GenerateRandomOp()
        {
            return new tOperator(HelperMethods.RandomString(6) + " " + HelperMethods.RandomString(6))
            {
                Initials = HelperMethods.RandomString(2),
                LoginName = HelperMethods.RandomString(8),
                HashedPassword = tOperator.PasswordPlainTextToHash(HelperMethods.RandomString(10))
            };
        }

        public static tContainer GenerateRandomCon()
        {
            return new tContainer()
             {
                 Caption = HelperMethods.RandomString(10),
                 ContainerType = sContainerType.ContainerTypes.Cc_AK002
             };
        }
        
        public static tCapillary GenerateRandomCap()
        {
            // X and Z offsets fall in [-0.2, 0.2) while Y is fixed at 0.
            return new tCapillary()
            { 
                ContainerType = sContainerType.ContainerTypes.Cap_K002,
                Caption = HelperMethods.RandomString(10),
                TrueCenterPositionOffset_X = HelperMethods.GetRandomNumber(-0.2, 0.2),
                TrueCenterPositionOffset_Y = 0,
                TrueCenterPositionOffset_Z = HelperMethods.GetRandomNumber(-0.2, 0.2)
            };
        }

        public static mMst GenerateRandomMst(tCapillary capillary, tDevice device, uint traceLength)
        {
            var mst = new mMst();
            mst.Caption = HelperMethods.RandomString(15);
            mst.Container = capillary;
            mst.Device = device;
            mst.ExcitationPower = HelperMethods.GetRandomNumber(10, 80);
            mst.AcquisitionMode = sAcquisitionMode.AcquisitionModes.cR;
            mst.Tsp = HelperMethods.GetRandomNumber(20, 35);
            // Tm stays within 0.1 of Tsp, e.g. Tsp 27.3 gives a Tm between 27.2 and 27.4.
            mst.Tm = mst.Tsp + HelperMethods.GetRandomNumber(-0.1, 0.1);
            mst.MstPower = HelperMethods.GetRandomNumber(10, 80);
            mst.NominalDurationOfPhase3 = HelperMethods.GetRandomNumber(4, 5);
            mst.NominalDurationOfPhase1 = HelperMethods.GetRandomNumber(4, 5);
            mst.NominalDurationOfPhase2 = HelperMethods.GetRandomNumber(25, 30);
            mst.PositionX = HelperMethods.GetRandomNumber(2, 15);
            mst.PositionY = HelperMethods.GetRandomNumber(2, 15);
            mst.PositionZ = HelperMethods.GetRandomNumber(2, 15);

            mst.UtcStarted = DateTime.UtcNow;
            // The finish time is a fractional 1 to 60 minutes after the start.
            mst.UtcFinished = mst.UtcStarted.AddMinutes(HelperMethods.GetRandomNumber(1,60));

            var listOfTfSingles = new ListOfTfSingles();
            for (int i = 0; i < traceLength; i++)
            {
                // X values step by 0.1 from 0, so traceLength 5 gives 0, 0.1, 0.2, 0.3, 0.4, each
                // with a random intensity in [2500, 10000); traceLength 0 leaves the trace empty.
                listOfTfSingles.Append(i * 0.1f, (float)HelperMethods.GetRandomNumber(2500, 10000));
            }
            mst.MstTrace = listOfTfSingles;

            return mst;
        }
        
        public static mCapScan GenerateRandomCapScan(tCapillary capillary, tDevice device, uint traceLength)
        {
            var capscan = new mCapScan();
            capscan.Container = capillary;
            capscan.Caption = HelperMethods.RandomString(15);
            capscan.ExcitationPower = HelperMethods.GetRandomNumber(10, 80);
            capscan.AcquisitionMode = sAcquisitionMode.AcquisitionModes.cR;
            capscan.Tsp = HelperMethods.GetRandomNumber(20, 35);
            capscan.Tm = capscan.Tsp + HelperMethods.GetRandomNumber(-0.1, 0.1);
            capscan.UtcStarted = DateTime.UtcNow;
            capscan.UtcFinished = capscan.UtcStarted.AddMinutes(HelperMethods.GetRandomNumber(1, 60));

            var listOfCapFluoData = new ListOfXyzfSingles();
            for (int i = 0; i < traceLength; i++)
            {
                // Coordinates grow as i, 2i, 3i, e.g. i = 4 gives (4, 8, 12), and the fourth value
                // is a random intensity in [2500, 10000).
                listOfCapFluoData.Append((float)i, (float)(i*2), (float)(i*3), (float)HelperMethods.GetRandomNumber(2500, 10000));
            }
            capscan.CapScanTrace = listOfCapFluoData;

            return capscan;
        }
    }

    public static class HelperMethods
    {
        /// <summary>
        /// Shared by all helper methods; the long tick count is cast to int for the seed, which
        /// keeps only its low 32 bits.
        /// </summary>
        private static Random random = new Random((int)DateTime.Now.Ticks);
        private const string _chars = "ABCDEF0123456789";

        public static string RandomString(int size)
        {
            StringBuilder builder = new StringBuilder();

            for (int i = 0; i < size; i++)
            {
                // Floor(26 * [0,1) + 65) lies in 65..90, so each character is an uppercase letter
                // A to Z, unlike RandomStringHex.
                char ch = Convert.ToChar(Convert.ToInt32(Math.Floor(26 * random.NextDouble() + 65)));
                builder.Append(ch);
            }
            return builder.ToString();
        }

        public static string RandomStringHex(int size)
        {
            var chars = new char[size];
            for (int i = 0; i < size; i++)
                chars[i] = _chars[random.Next(_chars.Length)];
            return new String(chars);
        }


        public static double GetRandomNumber(double minimum, double maximum)
        {
            // Scales NextDouble's [0,1) onto [minimum, maximum): e.g. for (-0.2, 0.2), a draw of
            // 0.75 gives 0.75 * 0.4 - 0.2 = 0.1.
            return random.NextDouble() * (maximum - minimum) + minimum;
        }
    }
}
