namespace TorroZo.Common.ModelTransformation;

/// <summary>
/// Applies the registered model transformers
/// </summary>
public interface IModelTransformationService
{
    bool CanTransform(object model, TransformationContext context);

    object Transform(object model, TransformationContext context);

    void RegisterTransformer(IModelTransformer transformer);
}
