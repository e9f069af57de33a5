using System;
using System.IO;
using CrtImplementationDetails;
using TalveLia;
using Xunit;

public class SecureStorageTests
{
    [Fact]
    public void CalStreamGivesBackWhatWasWrittenAndClears()
    {
        // Id 2 is Cal. Its file persists between runs, so it is cleared first.
        PCSecureStorage cal = GlobalObjects.GetPCSecureStorageStream(2);
        byte[] data = { 1, 2, 3, 4, 5 };
        cal.Clear();
        cal.Write(data, 0, data.Length);
        Assert.Equal(data.Length, cal.Length);

        byte[] back = new byte[data.Length];
        cal.Seek(0, SeekOrigin.Begin);
        Assert.Equal(data.Length, cal.Read(back, 0, back.Length));
        Assert.Equal(data, back);

        cal.Clear();
        Assert.Equal(0, cal.Length);
        Assert.Throws<InvalidOperationException>(() => GlobalObjects.GetPCSecureStorageStream(0).Clear());
    }

    [Fact]
    public void StreamIdsGiveTheFourStreams()
    {
        // Id 0 is Common, which never opens a file.
        Assert.False(GlobalObjects.GetPCSecureStorageStream(0).IsStreamOpen());
        for (uint id = 1; id <= 3; id++)
        {
            string path = PCSecureStorage.PathForStreamID((PCSecureStorage.SecureStreamId)id, SpecialFolderPath.Value);
            Assert.Equal(path, ((FileStream)GlobalObjects.GetPCSecureStorageStream(id).UnderlyingStream).Name);
        }
        // Ids past the four streams give null.
        Assert.Null(GlobalObjects.GetPCSecureStorageStream(4));
    }

    [Fact]
    public void ReadOnAClosedStreamThrows()
    {
        PCSecureStorage storage = new PCSecureStorage();
        storage.Init(PCSecureStorage.SecureStreamId.InstrSpecific);
        storage.Close();

        Assert.Throws<InvalidOperationException>(() => storage.Read(new byte[1], 0, 1));
    }

    [Fact]
    public void HandlerRunsWhenDomainUnloads()
    {
        string flag = Path.Combine(Path.GetTempPath(), "security-tests-unloaded");
        // Removes a flag left by an earlier run. File.Delete does not throw if the file is
        // missing.
        File.Delete(flag);
        AppDomain domain = AppDomain.CreateDomain("unload", null, AppDomain.CurrentDomain.SetupInformation);
        // The handler runs inside the other domain, so the path travels as domain data rather than
        // as a captured variable.
        domain.SetData("flag", flag);
        domain.DoCallBack(AddFlagHandler);
        AppDomain.Unload(domain);

        Assert.True(File.Exists(flag));
    }

    private static void AddFlagHandler()
    {
        ModuleUninitializer._ModuleUninitializer.AddHandler(delegate (object source, EventArgs arguments)
        {
            File.WriteAllText((string)AppDomain.CurrentDomain.GetData("flag"), "ran");
        });
    }
}
