namespace TorroZo;

/// <summary>
/// A list of data items returned by an API
/// </summary>
public class DataCollection<T> : List<T>
{
}

/// <summary>
/// A list of entities returned by an API
/// </summary>
public class BaseEntityCollection<T> : List<T>
{
}
