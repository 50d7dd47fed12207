/*
 * Serves one customer at GET api/customers/{customerId} and supplies a transformer for that
 * endpoint that reshapes the Customer into an object with only Id and Name. The
 * TransformedResponse attribute and CanTransform both use the Context constant, so the endpoint
 * and the transformer are tied to the same identifier string.
 */
using Microsoft.AspNetCore.Mvc;
using TorroZo.Common.Hosting.AspNetCore.Swagger;
using TorroZo.Common.ModelTransformation;

[ApiController]
[Route("api/customers")]
[Tags("Customers")]
public class CustomersController : ControllerBase
{
    [HttpGet("{customerId}")]
    [TransformedResponse(typeof(Customer), 200, CustomerSummaryTransformer.Context)]
    public ActionResult<Customer> Get(int customerId)
    {
        // Only id 1 exists, so any other id, including 0 or a negative one, gets 404 with a text
        // body.
        if (customerId != 1)
            return NotFound("no such customer");
        return new Customer { Id = 1, Name = "Ada Lovelace", Email = "ada@example.com" };
    }
}

public class Customer : ITransformable
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;
}

/// <summary>
/// Answers GET /api/customers/{customerId} with a summary that leaves the email out
/// </summary>
public class CustomerSummaryTransformer : IModelTransformer
{
    public const string Context = "GET:/api/customers/{customerId}";

    public bool CanTransform(object model, TransformationContext context)
    {
        // Both the model type and the exact, case-sensitive context string must match, so a
        // Customer returned under any other context is left as it is.
        return model is Customer && context.ContextIdentifier == Context;
    }

    public object Transform(object model, TransformationContext context)
    {
        var customer = (Customer)model;
        return new { customer.Id, customer.Name };
    }
}
