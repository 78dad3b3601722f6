// Stand-in for the board driver: no board is driven. The boards in the machine are the number in
// the environment variable HPTDC_BOARDS (unset or 0: none), read by Init.
using System;
using System.Reflection;

namespace hptdc_net4
{
    public class HPTDCManager
    {
        /// <summary>GetState's answer while the driver is not initialised.</summary>
        const int StateNotInitialized = 1;
        const int StateInitialized = 0;

        const int ChannelsPerBoard = 8;

        private bool initialized;
        private int boardCount;

        public void Init()
        {
            int.TryParse(Environment.GetEnvironmentVariable("HPTDC_BOARDS"), out boardCount);
            if (boardCount <= 0)
            {
                throw new InvalidOperationException("no board found");
            }
            initialized = true;
        }

        public int GetTDCCount()
        {
            return boardCount;
        }

        public HPTDCInfo GetTDCInfo(int index)
        {
            if (index < 0 || index >= boardCount)
            {
                throw new ArgumentOutOfRangeException("index");
            }
            HPTDCInfo info = new HPTDCInfo();
            info.index = index;
            info.channelCount = ChannelsPerBoard;
            info.channelStart = index * ChannelsPerBoard;
            info.serialNumber = 1000 + index;
            info.resolution = 0.025;
            info.flashValid = true;
            return info;
        }

        /// <summary>The assembly version in the driver's number form: 3.9.5 is 0x395.</summary>
        public int GetDriverVersion()
        {
            Version v = Assembly.GetExecutingAssembly().GetName().Version;
            return (v.Major << 8) | (v.Minor << 4) | v.Build;
        }

        public int GetState()
        {
            return initialized ? StateInitialized : StateNotInitialized;
        }

        public void Reconfigure()
        {
            if (!initialized)
            {
                throw new InvalidOperationException("not initialised");
            }
        }

        public void CleanUp()
        {
            initialized = false;
        }
    }

    public class HPTDCInfo
    {
        public int index;
        public int channelStart;
        public int channelCount;
        public int highResChannelCount;
        public int highResChannelStart;
        public int lowResChannelCount;
        public int lowResChannelStart;
        public double resolution;
        public int serialNumber;
        public int version;
        public int fifoSize;
        public int[] INLCorrection;
        public ushort[] DNLData;
        public bool flashValid;
        public byte boardConfiguration;
        public ushort reserved2;
        public int bufferSize;
    }
}
