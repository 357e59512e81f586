namespace HtmlRenderer.Utils
{
    /// <summary>
    /// Represents a void method.
    /// </summary>
    /// <param name="obj">method argument</param>
    public delegate void Action<in T>(T obj);

    /// <summary>
    /// Represents a void method.
    /// </summary>
    /// <param name="arg1">the first argument</param>
    /// <param name="arg2">the second argument</param>
    public delegate void Action<in T1, in T2>(T1 arg1, T2 arg2);

    /// <summary>
    /// Represents a void method.
    /// </summary>
    /// <param name="arg1">the first argument</param>
    /// <param name="arg2">the second argument</param>
    /// <param name="arg3">the third argument</param>
    public delegate void Action<in T1, in T2, in T3>(T1 arg1, T2 arg2, T3 arg3);
}
