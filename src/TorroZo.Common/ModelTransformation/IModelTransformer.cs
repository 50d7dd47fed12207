namespace TorroZo.Common.ModelTransformation;

/// <summary>
/// Reshapes a model for a transformation context (an endpoint such as <c>GET:/customers/{customerId}</c>)
/// </summary>
public interface IModelTransformer
{
    bool CanTransform(object model, TransformationContext context);

    object Transform(object model, TransformationContext context);
}
