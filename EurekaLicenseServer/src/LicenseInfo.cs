/*
 * Holds one license's name, expiration and maintenance dates, project id and password as a plain
 * property bag for a PropertyGrid. Each property is read-only in the grid and takes its caption
 * from a resource key through LocalizedDisplayName. Both dates go through
 * DateTimeDisplayConverter.
 */
using System;
using System.ComponentModel;

public sealed class LicenseInfo
{
    private string licenseName;
    /// <summary>
    /// Left at DateTime.MinValue when never set, which the converter displays as "(none)".
    /// </summary>
    private DateTime expiration;
    private DateTime maintenance;
    private string projectId;
    private string password;

    public LicenseInfo()
    {

    }

    [LocalizedDisplayName("licenseInfoName")]
    [ReadOnly(true)]
    public string LicenseName
    {
        get
        {
            return licenseName;
        }
        set
        {
            licenseName = value;
        }
    }

    [LocalizedDisplayName("licenseInfoExpiration")]
    [TypeConverter(typeof(DateTimeDisplayConverter))]
    [ReadOnly(true)]
    public DateTime Expiration
    {
        get
        {
            return expiration;
        }
        set
        {
            expiration = value;
        }
    }

    [LocalizedDisplayName("licenseInfoMaintenance")]
    [ReadOnly(true)]
    [TypeConverter(typeof(DateTimeDisplayConverter))]
    public DateTime Maintenance
    {
        get
        {
            return maintenance;
        }
        set
        {
            maintenance = value;
        }
    }

    [LocalizedDisplayName("licenseInfoProjectId")]
    [ReadOnly(true)]
    public string ProjectId
    {
        get
        {
            return projectId;
        }
        set
        {
            projectId = value;
        }
    }

    [LocalizedDisplayName("licenseInfoPassword")]
    [ReadOnly(true)]
    public string Password
    {
        get
        {
            return password;
        }
        set
        {
            password = value;
        }
    }
}
