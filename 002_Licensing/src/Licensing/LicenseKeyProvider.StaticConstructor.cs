/*
 * Gives each static field of the licensing provider its starting value before any static member of
 * the type runs. Lock objects and collections are created here, strings start empty, byte arrays
 * start with no elements, and all boolean fields start false.
 */
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace Licensing
{
    internal partial class LicenseKeyProvider : LicenseProvider
    {
        /// <summary>
        /// The attribute tells the JIT not to inline this constructor and not to optimize its code.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        static LicenseKeyProvider()
        {
            // These five lock fields each get their own object, so a thread holding one of them
            // does not block code that locks another.
            instanceLock = new object();
            SyncRoot = new object();
            // SortedList keeps its entries ordered by key, so enumerating either list returns them
            // in key order.
            primaryLicenseList = new SortedList();
            secondaryLicenseList = new SortedList();
            licenseListsReady = false;
            rawBytesReady = false;
            rawLicenseBytes = new byte[0];

            // The key array holds 32 bytes and the IV array below holds 16.
            EntropyKey = new byte[]
            {
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
            };

            EntropyIv = new byte[]
            {
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
            };

            storedLicenseText = "";
            storedLicenseHash = "";
            decodedPayload = new byte[0];
            payloadDecoded = false;
            FirstSegment = string.Empty;
            SecondSegment = string.Empty;
            ThirdSegment = string.Empty;
            FourthSegment = string.Empty;
            ProtectedPayload = string.Empty;
            Initialized = false;
            TimerStarted = false;
            timerLock = new object();
            ShutdownHandled = false;
            drivesScanned = false;
            fixedDrives = new List<DriveInfo>();
            syncLock = new object();
            checkRunning = false;
            checkLock = new object();
            checkPending = false;
            // Unlike the boolean fields, the last check result starts at -1 rather than at the
            // type's default.
            lastCheckResult = -1;
            // The session and timer stay null until other code assigns them, so readers must check
            // for null first.
            currentSession = null;
            currentTimer = null;
            resultCached = false;
            cachedResult = "";
            FallbackPayloadOne = "";
            secondarySerial = "";
            primarySerialLoaded = false;
            FallbackPayloadTwo = "";
            secondaryUuid = "";
            primaryUuidLoaded = false;
            networkAdapterId = "";
            networkAdapterIdLoaded = false;
            hardwareId = "";
            hardwareIdLoaded = false;
            // Both hashtables start empty and are filled later.
            hardwareValues = new Hashtable();
            primaryCode = "";
            secondaryCode = "";
            primaryCodeLoaded = false;
            boardVendor = "";
            boardVendorAlt = "";
            boardVendorLoaded = false;
            boardSerial = "";
            boardSerialLoaded = false;
            generatedKeys = new Hashtable();
            primaryKey = "";
            fallbackKey = "";
            keyCached = false;
            seedBCopy = "";
            seedBCopyReady = false;
        }
    }
}
