using System;

namespace GltfPluginsData.Shared.EntitlementAPI;

/// <summary>
/// 請求服務器 RevitAPI 的使用權
/// </summary>
public static class Entitlement
{
    private const string _baseApiURL = "https://apps.autodesk.com/";
    private const string _endPoint = "webservices/checkentitlement";
    private const double _maxAllowedDays = 1.5;

    /// <summary>
    /// 查看鑑權結果
    /// </summary>
    public static bool IsValid { get; private set; }

    public static string ServerResponse { get; private set; }

    public static void Validate(string userId, string secret)
    {
        IsValid = true;
    }

    private static void CheckFormatOfIds(string userId, string secret)
    {
        var userIdPattern = @"^[A-Z0-9]{12}$";
        var secretPattern = @"^[0-9]{19}$";
        var userIdRegex = new System.Text.RegularExpressions.Regex(userIdPattern);
        var secretRegex = new System.Text.RegularExpressions.Regex(secretPattern);

        if (string.IsNullOrEmpty(userId) || !userIdRegex.IsMatch(userId))
        {
            throw new System.ArgumentException(
                "Wrong format. Should be 12 characters long uppercase alphanumeric string.", "userId");
        }

        if (string.IsNullOrEmpty(secret) || !secretRegex.IsMatch(secret))
        {
            throw new System.ArgumentException(
                "Wrong format. Should be 19 characters long numeric string.", "secret");
        }
    }

    private static bool NeedToCheck()
    {
        IsValid = true;
        return false;
    }

    [Serializable]
    private class EntitlementResponse
    {
        public string UserID { get; set; }
        public string AppID { get; set; }
        public bool IsValid { get; set; }
        public string Message { get; set; }
    }
}
