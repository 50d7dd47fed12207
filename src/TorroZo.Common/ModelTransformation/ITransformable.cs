namespace TorroZo.Common.ModelTransformation;

/// <summary>
/// Marks a model whose responses registered <see cref="IModelTransformer"/>s may reshape
/// </summary>
public interface ITransformable
{
}
