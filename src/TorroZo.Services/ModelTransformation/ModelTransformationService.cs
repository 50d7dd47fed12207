/*
 * Keeps model transformers in a dictionary keyed by each transformer's concrete type. To find a
 * match, it asks each one in turn whether it can handle the model and context. Transformers
 * injected through the constructor go through RegisterTransformer as well.
 */
using TorroZo.Common.ModelTransformation;

namespace TorroZo.Services.ModelTransformation;

/// <summary>
/// Holds one transformer per type and applies the first one that can transform a model
/// </summary>
public class ModelTransformationService : IModelTransformationService
{
    private readonly Dictionary<Type, IModelTransformer> _transformers = new();

    public ModelTransformationService(IEnumerable<IModelTransformer> transformers)
    {
        foreach (var transformer in transformers)
        {
            RegisterTransformer(transformer);
        }
    }

    public bool CanTransform(object model, TransformationContext context)
    {
        return Find(model, context) != null;
    }

    public object Transform(object model, TransformationContext context)
    {
        // With no matching transformer, or when it returns null, the original model comes back
        // unchanged.
        return Find(model, context)?.Transform(model, context) ?? model;
    }

    public void RegisterTransformer(IModelTransformer transformer)
    {
        lock (_transformers)
        {
            // A second instance of the same transformer type replaces the first rather than adding
            // another.
            _transformers[transformer.GetType()] = transformer;
        }
    }

    private IModelTransformer? Find(object model, TransformationContext context)
    {
        lock (_transformers)
        {
            // The lock is held while each CanTransform runs. When several transformers match, the
            // first in the dictionary's enumeration wins.
            return _transformers.Values.FirstOrDefault(t => t.CanTransform(model, context));
        }
    }
}
