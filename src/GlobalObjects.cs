using System;
using TalveLia;

internal class GlobalObjects
{
    public static PCSecureStorage calSecureStorage = null;
    public static PCSecureStorage commonSecureStorage = null;
    public static PCSecureStorage cryptoSecureStorage = null;
    public static PCSecureStorage instrSpecificSecureStorage = null;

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
