// Stand-in for the API of the WibuKey licence dongle. It finds no dongle and so never grants a licence.
using System;

namespace WibuKey;

public struct WKBACCESS
{
    public uint flCtrl;
    public byte bVersionHigh;
    public int lFirmCode;
    public int lUserCode;
    public uint flStdCtrl;
    public string pszAppName;
    public int idNetuser;
}

public struct WKBBOXENTRY
{
    public uint flCtrl;
    public uint ulDataHigh;
}

public sealed class HWKBSYSTEM { }

public sealed class HWKBENTRY { }

public sealed class API
{
    private static Exception NoDongle() => new InvalidOperationException("No WibuKey is attached.");

    public HWKBSYSTEM WkbAccess(uint optionCode, WKBACCESS access) => throw NoDongle();

    public HWKBENTRY WkbOpen(HWKBSYSTEM system, uint flags, string? name, int firmCode, int userCode) => throw NoDongle();

    public void WkbQueryEntry(HWKBENTRY entry, out WKBBOXENTRY boxEntry) => throw NoDongle();

    public void WkbClose(HWKBENTRY entry) => throw NoDongle();

    public void WkbRelease(HWKBSYSTEM system) => throw NoDongle();
}
