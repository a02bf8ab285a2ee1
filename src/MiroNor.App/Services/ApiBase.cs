namespace MiroNor.App.Services;

/// <summary>Базовый адрес клиентов: переменная MIRONOR_API подменяет хост, названный в коде.</summary>
public static class ApiBase
{
    public static string Or(string url) =>
        Environment.GetEnvironmentVariable("MIRONOR_API") is { Length: > 0 } env ? env : url;
}
