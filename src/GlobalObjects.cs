/*
 * Keeps four secure storage streams in static fields, which the static constructor sets up on
 * first use of the class. Callers look them up by numeric id through GetPCSecureStorageStream.
 */
using System;
using TalveLia;

internal class GlobalObjects
{
    public static PCSecureStorage calSecureStorage = null;
    public static PCSecureStorage commonSecureStorage = null;
    public static PCSecureStorage cryptoSecureStorage = null;
    public static PCSecureStorage instrSpecificSecureStorage = null;

    // Opens the four secure streams once, and closes them when the process exits or the domain
    // unloads.
    static GlobalObjects()
    {
        // If any constructor or Init call throws, the type initializer fails, and every later use
        // of GlobalObjects throws TypeInitializationException.
        commonSecureStorage = new PCSecureStorage();
        commonSecureStorage.Init(PCSecureStorage.SecureStreamId.Common);
        cryptoSecureStorage = new PCSecureStorage();
        cryptoSecureStorage.Init(PCSecureStorage.SecureStreamId.Crypto);
        calSecureStorage = new PCSecureStorage();
        calSecureStorage.Init(PCSecureStorage.SecureStreamId.Cal);
        instrSpecificSecureStorage = new PCSecureStorage();
        instrSpecificSecureStorage.Init(PCSecureStorage.SecureStreamId.InstrSpecific);

        // The handler reads the static fields when it runs, so it closes whatever instances the
        // fields hold at that point.
        CrtImplementationDetails.ModuleUninitializer._ModuleUninitializer.AddHandler(delegate (object source, EventArgs arguments)
        {
            commonSecureStorage.Close();
            cryptoSecureStorage.Close();
            calSecureStorage.Close();
            instrSpecificSecureStorage.Close();
        });
    }

    /// <summary>
    /// Ids 0 to 3 map to common, crypto, cal and instrument-specific in that order. Any other id,
    /// such as 4, returns null, so callers must check the result.
    /// </summary>
    public static PCSecureStorage GetPCSecureStorageStream(UInt32 streamID)
    {
        switch (streamID)
        {
            case 0:
                {
                    return GlobalObjects.commonSecureStorage;
                }
            case 1:
                {
                    return GlobalObjects.cryptoSecureStorage;
                }
            case 2:
                {
                    return GlobalObjects.calSecureStorage;
                }
            case 3:
                {
                    return GlobalObjects.instrSpecificSecureStorage;
                }
            default:
                {
                    return null;
                }
        }
    }


}
