namespace BelreVia.Infrastructure.Services;

using BelreVia.Application.Contracts.Api;
using BelreVia.Application.Contracts.Services;
using BelreVia.Core.Entities;

public class FakeCustomerApiClient : ICustomerApiClient
{
    /// <summary>
    /// Seed data for this instance only. The walk-in entry has an empty phone, so phone searches
    /// and phone de-duplication never match it unless the searched text is empty.
    /// </summary>
    private readonly List<CustomerDto> _customers = new()
    {
        new("1", "1", "Walk-in Customer", "", "", null),
        new("2", "2", "Sample Delivery Customer", "+201000000000", "Sample Street", null)
    };

    public Task<IReadOnlyList<CustomerDto>> SearchCustomersAsync(string query, string accessToken, CancellationToken cancellationToken = default)
    {
        // The query must not be null because Trim is called on it directly. An empty or all-space
        // query becomes "", which Contains matches against every customer, so all customers come
        // back, capped at 20.
        query = query.Trim();
        // A customer matches on either name or phone, ignoring case. For example, "+2010" matches
        // only the delivery customer through its phone, while "customer" matches both seeded
        // names.
        var matches = _customers.Where(x => x.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || x.Phone.Contains(query, StringComparison.OrdinalIgnoreCase)).Take(20).ToList();
        return Task.FromResult<IReadOnlyList<CustomerDto>>(matches);
    }

    public Task<CreateCustomerResponse> CreateCustomerAsync(CreateCustomerRequest request, string accessToken, CancellationToken cancellationToken = default)
    {
        // Phone de-duplication applies only when the request has a non-blank phone. Requests with
        // a blank or null phone always create a new customer, even if a customer with the same
        // name already exists.
        var existing = _customers.FirstOrDefault(x => !string.IsNullOrWhiteSpace(request.Phone) && x.Phone.Equals(request.Phone, StringComparison.OrdinalIgnoreCase));
        // An existing customer is returned with the created flag set to false and the list is left
        // unchanged.
        if (existing is not null) return Task.FromResult(new CreateCustomerResponse(existing, false));

        // The new id is derived from the list size, and nothing is ever removed from the list.
        // With the two seeded customers, the first created customer gets "3" and the next gets
        // "4".
        var id = (_customers.Count + 1).ToString();
        // The same value fills both id fields. A null phone is stored as an empty string, so later
        // phone comparisons and searches never hit a null.
        var customer = new CustomerDto(id, id, request.Name, request.Phone ?? string.Empty, request.Address, null);
        _customers.Add(customer);
        return Task.FromResult(new CreateCustomerResponse(customer, true));
    }
}

public class FakePrintJobsApiClient : IPrintJobsApiClient
{
    private readonly List<PrintJobDto> _jobs;

    public FakePrintJobsApiClient()
    {
        // The single seeded job takes its order time from the moment of construction, in
        // round-trip "O" format. Each new instance therefore starts with one pending job again.
        _jobs = new List<PrintJobDto>
        {
            new(
                JobId: "FAKE-JOB-1",
                Name: "Fake Print Job",
                OrderRef: "CC-0001",
                Branch: "Fake Branch",
                CustomerName: "Sample Customer",
                CustomerPhone: "+201000000000",
                CustomerAddress: "Sample Street",
                FulfillmentType: "delivery",
                Notes: "No onions",
                OrderTime: DateTime.UtcNow.ToString("O"),
                JobType: "initial",
                PrintScope: "preparation",
                RevisionNumber: 1,
                Lines: new[]
                {
                    new PrintJobLineDto(
                        LineId: "1",
                        ProductId: "P-BURGER",
                        ProductName: "Burger",
                        CategoryId: "1",
                        CategoryName: "Kitchen",
                        Qty: 2,
                        LineNote: "Well done",
                        PrinterHints: Array.Empty<PrintJobPrinterHintDto>())
                })
        };
    }

    public Task<IReadOnlyList<PrintJobDto>> GetPendingPrintJobsAsync(string accessToken, CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<PrintJobDto>>(_jobs.ToList());

    public Task<PrintJobMutationResponse> AckPrintJobAsync(string jobId, string accessToken, CancellationToken cancellationToken = default, string warningMessage = "")
    {
        // Removal ignores case. An unknown id removes nothing, but the response still reports
        // success with status "printed". The warning message is not used.
        _jobs.RemoveAll(job => string.Equals(job.JobId, jobId, StringComparison.OrdinalIgnoreCase));
        return Task.FromResult(new PrintJobMutationResponse(true, "printed", "Fake print job acknowledged."));
    }

    public Task<PrintJobMutationResponse> FailPrintJobAsync(string jobId, string errorMessage, string accessToken, CancellationToken cancellationToken = default)
    {
        // Unknown ids are handled as in the ack path. The caller's error message is echoed back as
        // the response message with status "failed".
        _jobs.RemoveAll(job => string.Equals(job.JobId, jobId, StringComparison.OrdinalIgnoreCase));
        return Task.FromResult(new PrintJobMutationResponse(true, "failed", errorMessage));
    }
}

public class FakeRefundApiClient : IRefundApiClient
{
    public Task<RefundableOrdersResponse> GetRefundableOrdersAsync(string accessToken, string query = "", CancellationToken cancellationToken = default)
        => Task.FromResult(new RefundableOrdersResponse(Array.Empty<RefundableOrderDto>(), 0, 0, 0));

    public Task<ExecuteRefundResponse> ExecuteRefundAsync(ExecuteRefundRequest request, string accessToken, CancellationToken cancellationToken = default)
        => Task.FromResult(new ExecuteRefundResponse(
            Success: true,
            Offline: false,
            OrderId: Guid.NewGuid().ToString(),
            OrderNumber: "FAKE REFUND",
            RefundTotal: 0,
            Message: "Refund accepted by fake backend.",
            Receipt: string.Empty,
            Warnings: string.Empty,
            Error: string.Empty,
            Code: string.Empty,
            OrganizationWide: false));
}

public class FakeWorkstationApiClient : IWorkstationApiClient
{
    public Task<WorkstationConfigResponse> GetConfigAsync(string deviceCode, string workstationName, string accessToken, CancellationToken cancellationToken = default)
    {
        // Only the device code and workstation name come from the arguments. Every other value is
        // fixed, except the business date string and session timestamp, which come from the
        // current UTC time. The preparation printer list routes burger and side categories to the
        // kitchen printer, and drinks plus one product to the bar printer.
        return Task.FromResult(new WorkstationConfigResponse(
            deviceCode,
            workstationName,
            "BR01",
            "POS-EXP-01",
            true,
            "PUBLIC",
            "EGP",
            "CSH01-",
            5,
            1,
            new[]
            {
                new PaymentMethod { Id = "1", Code = "1", Name = "Cash", IsCash = true, AllowsOverpayment = true },
                new PaymentMethod { Id = "2", Code = "2", Name = "Card", IsCash = false, AllowsOverpayment = false }
            },
            DateTime.UtcNow.ToString("yyyy-MM-dd"),
            1,
            "Fake POS Session",
            DateTime.UtcNow,
            new[]{new PreparationPrinterConfigDto("prep-kitchen","Kitchen Printer","Kitchen80Normal",true,new[]{new PreparationRouteCategoryDto("CAT-BURGERS","Burgers"),new PreparationRouteCategoryDto("CAT-SIDES","Sides")},Array.Empty<PreparationRouteProductDto>()),new PreparationPrinterConfigDto("prep-bar","Bar Printer","Bar80Normal",true,new[]{new PreparationRouteCategoryDto("CAT-DRINKS","Drinks")},new[]{new PreparationRouteProductDto("1004","Cola 330ml")})},
            "branch_pos","POS",
            null,
            false,
            "fixed",0,0,"subtotal_after_discount",false,
            false,0,"",true,true));
    }
}

public sealed class FakeStockAuthorizationApiClient : IStockAuthorizationApiClient
{
    public Task<StockAuthorizationPolicyResponse> GetPolicyAsync(string accessToken, CancellationToken cancellationToken = default)
        => Task.FromResult(new StockAuthorizationPolicyResponse(
            true,
            10m,
            120,
            new Dictionary<string, decimal>()));

    public Task<StockAuthorizationResponse> AuthorizeAsync(
        StockAuthorizationRequest request,
        string accessToken,
        CancellationToken cancellationToken = default)
    {
        // Each requested line is echoed back as available against a fixed 999 on hand, and the
        // remaining amount is 999 minus the requested quantity. For example, a quantity of 3
        // leaves 996. The final flag is true for every line, even when the quantity exceeds 999
        // and the remainder turns negative.
        var lines = request.Lines
            .Select(line => new StockAuthorizationLineResult(
                line.ProductExternalId,
                $"Product {line.ProductExternalId}",
                line.Quantity,
                999m,
                0m,
                999m,
                999m - line.Quantity,
                true))
            .ToList();

        // The reservation id is always the same string, and it expires two minutes after the
        // current UTC time.
        return Task.FromResult(new StockAuthorizationResponse(
            true,
            "fake-reservation",
            DateTime.UtcNow.AddMinutes(2),
            "Live stock confirmed by fake backend.",
            lines));
    }
}

public class FakeOrdersApiClient : IOrdersApiClient
{
    public Task<PushOrderResponse> PushOrderAsync(PushOrderRequest request, string accessToken, CancellationToken cancellationToken = default)
    {
        // A local order number of 42 becomes "POS/" followed by the UTC date as yyyyMMdd and then
        // "/42".
        var orderNumber = $"POS/{DateTime.UtcNow:yyyyMMdd}/{request.Order.LocalOrderNumber}";
        return Task.FromResult(new PushOrderResponse(true, Guid.NewGuid().ToString(), orderNumber,"synced","Accepted by fake backend."));
    }
    /// <summary>
    /// The supplied order reference is echoed back with status "not_required" and zero counts, so
    /// no order ever shows as needing a kitchen print.
    /// </summary>
    public Task<PosOrderKitchenPrintTruthResponse?> GetKitchenPrintTruthAsync(string orderRef, string accessToken, CancellationToken cancellationToken = default)=>Task.FromResult<PosOrderKitchenPrintTruthResponse?>(new PosOrderKitchenPrintTruthResponse(true,orderRef,"not_required","Not Required",0,0,string.Empty,string.Empty));
    /// <summary>
    /// The returned revision is 1 when the job type equals "initial", ignoring case, and 2 for any
    /// other value. JobType must not be null, because Equals is called on it.
    /// </summary>
    public Task<PosOrderKitchenPrintReportResponse> ReportKitchenPrintAsync(PosOrderKitchenPrintReportRequest request, string accessToken, CancellationToken cancellationToken = default)=>Task.FromResult(new PosOrderKitchenPrintReportResponse(true,request.OrderRef,request.Status,request.JobType.Equals("initial",StringComparison.OrdinalIgnoreCase)?1:2,true,"Accepted by fake backend."));
}

public class FakeEventLogApiClient : IEventLogApiClient
{
    /// <summary>
    /// The request is discarded, and the call completes at once.
    /// </summary>
    public Task LogAsync(EventLogRequest request, string accessToken, CancellationToken cancellationToken = default) => Task.CompletedTask;
}

public class FakeManagerApprovalApiClient : IManagerApprovalApiClient
{
    public Task<ManagerApprovalValidationResponse> ValidateAsync(ManagerApprovalValidationRequest request, string accessToken, CancellationToken cancellationToken = default)
        => Task.FromResult(new ManagerApprovalValidationResponse(false, null, null, null, null, "Manager approval requires online validation."));
}

public class FakeTableAvailabilityApiClient : ITableAvailabilityApiClient
{
    /// <summary>
    /// The current external UUID is ignored. Both tables on the "Main" floor are always reported as
    /// available.
    /// </summary>
    public Task<TableAvailabilityResponse> GetAvailabilityAsync(string accessToken, string currentExternalUuid = null, CancellationToken cancellationToken = default)
    {
        var tables = new[]
        {
            new PosTable { Id = "1", ExternalId = "1", TableId = "1", Name = "Table 1", TableName = "Table 1", TableNumber = "1", FloorId = "1", FloorName = "Main", IsAvailable = true },
            new PosTable { Id = "2", ExternalId = "2", TableId = "2", Name = "Table 2", TableName = "Table 2", TableNumber = "2", FloorId = "1", FloorName = "Main", IsAvailable = true }
        };

        // The date comes from local DateTime.Today, unlike the UTC-based dates in the other fakes,
        // so near midnight the two can differ by a day.
        return Task.FromResult(new TableAvailabilityResponse(DateTime.Today.ToString("yyyy-MM-dd"), tables));
    }
}
