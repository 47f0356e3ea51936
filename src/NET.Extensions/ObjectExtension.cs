namespace NET.Extensions;

/// <summary>
/// 物件與集合的擴充。
/// </summary>
public static class ObjectExtension
{
    /// <summary>
    /// 建立新的目的物件，複製來源中名稱與型別都相同的公開屬性。
    /// </summary>
    /// <typeparam name="TSource">來源的型別。</typeparam>
    /// <typeparam name="TDestination">目的的型別。</typeparam>
    /// <param name="source">來源物件。</param>
    /// <returns>目的物件。</returns>
    public static TDestination Map<TSource, TDestination>(this TSource source) where TDestination : new() =>
        ((object?)source).Map<TDestination>();

    /// <summary>
    /// 建立新的目的物件，複製來源中名稱與型別都相同的公開屬性。
    /// </summary>
    /// <typeparam name="TDestination">目的的型別。</typeparam>
    /// <param name="source">來源物件。</param>
    /// <returns>目的物件。</returns>
    public static TDestination Map<TDestination>(this object? source) where TDestination : new()
    {
        var destination = new TDestination();
        if (source is null) return destination;

        foreach (var property in source.GetType().GetProperties())
        {
            var target = typeof(TDestination).GetProperty(property.Name);
            if (property.CanRead && target?.CanWrite is true && target.PropertyType == property.PropertyType)
            {
                target.SetValue(destination, property.GetValue(source));
            }
        }

        return destination;
    }

    /// <summary>
    /// 濾掉集合中的空值。
    /// </summary>
    /// <typeparam name="T">元素的型別。</typeparam>
    /// <param name="source">來源集合。</param>
    /// <returns>沒有空值的集合。</returns>
    public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T?> source) where T : class =>
        source.Where(x => x is not null)!;

    /// <summary>
    /// 取出不是空值的值。
    /// </summary>
    /// <typeparam name="T">值的型別。</typeparam>
    /// <param name="value">來源值。</param>
    /// <param name="result">取出的值。</param>
    /// <returns>不是空值時為 <c>true</c>。</returns>
    public static bool TryGetValue<T>(this T? value, out T? result)
    {
        result = value;
        return value is not null;
    }

    /// <summary>
    /// 等待非同步的集合後轉成清單。
    /// </summary>
    /// <typeparam name="T">元素的型別。</typeparam>
    /// <param name="task">非同步的集合。</param>
    /// <returns>清單。</returns>
    public static async Task<List<T>> ToListAsync<T>(this Task<IEnumerable<T>> task) => [.. await task];
}
