/*
 * Checks the back-office API clients against StubHttpHandler, which answers with a fixed JSON body
 * and status and keeps the last request and its body. Make builds any client type through its
 * constructor taking an HttpClient, the API options and the device options. That gives every test
 * the same shape: call one method, check method and path with AssertOdooRequest, check the sent
 * body by substring or exact match, then check the parsed response. Several tests feed loosely
 * typed JSON, such as false where text is expected or flags and numbers written as strings, and
 * check what it parses to.
 */
using BelreVia.Application.Contracts.Api;
using BelreVia.Core.Entities;
using BelreVia.Infrastructure.Services;
using BelreVia.Tests.Support;

namespace BelreVia.Tests.Infrastructure;

/// <summary>
/// Each back-office client's main call against a stub server: what it sends and what it reads back.
/// </summary>
public class OdooApiClientTests
{
    private static (StubHttpHandler Handler, T Client) Make<T>(string json)
    {
        var handler = new StubHttpHandler(json);
        // Activator.CreateInstance looks up the constructor at run time, so a client whose
        // constructor takes other arguments fails here with MissingMethodException rather than at
        // compile time.
        return (handler, (T)Activator.CreateInstance(typeof(T), handler.CreateClient(), StubHttpHandler.Api, StubHttpHandler.Device)!);
    }

    [Fact]
    public async Task Login_fills_blank_fields_from_the_options_and_sends_no_token()
    {
        var (handler, client) = Make<OdooAuthApiClient>("""{"accessToken":"tok","refreshToken":"r","username":"ali","branchCode":"BR01","expiresAtUtc":"2030-01-01T00:00:00Z","sessionId":4}""");

        // Database, device code and workstation name are left blank, so the body must carry
        // belrevia_db, DEV-1 and Till 1 from the handler's API and device options.
        var response = await client.LoginAsync(new LoginRequest("", "ali", "pw", "", ""));

        Assert.Equal(HttpMethod.Post, handler.LastRequest.Method);
        Assert.Equal("/api/belrevia/auth/login", handler.LastRequest.RequestUri!.AbsolutePath);
        // The database name also travels as a header, besides appearing in the body.
        Assert.Equal("belrevia_db", handler.LastRequest.Headers.GetValues("X-Odoo-Database").Single());
        // Login happens before any token exists, so the request carries no Authorization header.
        Assert.Null(handler.LastRequest.Headers.Authorization);
        Assert.Contains("\"database\":\"belrevia_db\"", handler.LastBody);
        Assert.Contains("\"deviceCode\":\"DEV-1\"", handler.LastBody);
        Assert.Contains("\"workstationName\":\"Till 1\"", handler.LastBody);
        Assert.Equal(("tok", "BR01", 4), (response.AccessToken, response.BranchCode, response.SessionId));
    }

    [Theory]
    [InlineData("""{"message":{"code":7},"error":"bad password"}""", "bad password")]
    [InlineData("""["bad password"]""", "Odoo login failed status=401")]
    public async Task A_failed_login_keeps_its_status_whatever_shape_the_error_body_has(string body, string expectedMessage)
    {
        var handler = new StubHttpHandler(body, System.Net.HttpStatusCode.Unauthorized);
        var client = new OdooAuthApiClient(handler.CreateClient(), StubHttpHandler.Api, StubHttpHandler.Device);

        var ex = await Assert.ThrowsAsync<OdooHttpException>(() => client.LoginAsync(new LoginRequest("", "ali", "pw", "", "")));

        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, ex.StatusCode);
        Assert.StartsWith(expectedMessage, ex.Message);
    }

    [Fact]
    public async Task Bootstrap_reads_the_catalog_and_its_tables_through_the_table_converter()
    {
        // The first table has a numeric id, floorName false and isAvailable as the string false,
        // so the table converter has to turn each into its proper type.
        var (handler, client) = Make<OdooBootstrapApiClient>("""
            {"branchCode":"BR01","businessDate":"2024-05-01","categories":[{"id":"1","name":"Burgers"}],
             "products":[{"id":"10","externalId":"10","name":"Burger","price":50}],
             "tables":[{"id":7,"name":"T7","floorName":false,"isAvailable":"false"}]}
            """);

        var response = await client.GetBootstrapAsync("token-1");

        handler.AssertOdooRequest(HttpMethod.Get, "/api/belrevia/bootstrap");
        Assert.Equal(("BR01", "2024-05-01", "Burger", 50m), (response.BranchCode, response.BusinessDate, response.Products[0].Name, response.Products[0].Price));
        var table = Assert.Single(response.Tables!);
        // Id 7 becomes text, the false floor name becomes empty, and the string false becomes
        // false. The JSON has no reserved or occupied fields, yet both come back true for this
        // unavailable table.
        Assert.Equal(("7", "T7", "", false, true, true), (table.Id, table.Name, table.FloorName, table.IsAvailable, table.IsReserved, table.IsOccupied));
    }

    [Fact]
    public async Task Workstation_config_falls_back_to_the_configured_device()
    {
        var (handler, client) = Make<OdooWorkstationApiClient>("""{"deviceCode":"DEV-1","branchCode":"BR01","isActive":true,"orderSequenceNext":"12","workstationType":"call_center"}""");

        // Device code and workstation name are passed empty and whitespace-only. The string 12 in
        // orderSequenceNext has to parse to the number 12.
        var response = await client.GetConfigAsync("", " ", "token-1");

        handler.AssertOdooRequest(HttpMethod.Get, "/api/belrevia/config/workstation");
        Assert.Equal(("BR01", true, 12, "call_center"), (response.BranchCode, response.IsActive, response.OrderSequenceNext, response.WorkstationType));
    }

    [Fact]
    public async Task Refund_is_executed_with_its_lines()
    {
        var (handler, client) = Make<OdooRefundApiClient>("""{"success":true,"orderId":"9","orderNumber":"R/9","refundTotal":30,"message":"done"}""");

        // Each refund line is written as orderLineId and qty, and the decimal 2 goes out as the
        // plain number 2.
        var response = await client.ExecuteRefundAsync(new ExecuteRefundRequest("key-1", "9", "1", "damaged", "appr", new[] { new RefundLineRequest("91", 2m) }), "token-1");

        handler.AssertOdooRequest(HttpMethod.Post, "/api/belrevia/refunds/execute");
        Assert.Contains("\"idempotencyKey\":\"key-1\"", handler.LastBody);
        Assert.Contains("\"lines\":[{\"orderLineId\":\"91\",\"qty\":2}]", handler.LastBody);
        Assert.Equal((true, "R/9", 30m), (response.Success, response.OrderNumber, response.RefundTotal));
    }

    [Fact]
    public async Task Stock_is_authorized_per_line()
    {
        var (handler, client) = Make<OdooStockAuthorizationApiClient>("""{"approved":true,"reservationToken":"res-1","message":"ok","lines":[{"productExternalId":"10","requestedQuantity":2,"availableQuantity":5,"approved":true}]}""");

        // Stock lines use the field name quantity, unlike the qty used by refund lines.
        var response = await client.AuthorizeAsync(new StockAuthorizationRequest("order-1", new[] { new StockAuthorizationLineRequest("10", 2m) }), "token-1");

        handler.AssertOdooRequest(HttpMethod.Post, "/api/belrevia/stock/authorize");
        Assert.Contains("\"lines\":[{\"productExternalId\":\"10\",\"quantity\":2}]", handler.LastBody);
        Assert.Equal(("res-1", 5m), (response.ReservationToken, response.Lines[0].AvailableQuantity));
    }

    [Fact]
    public async Task Table_availability_sends_the_current_order_and_parses_its_flags_by_hand()
    {
        // The three tables use different spellings: id or tableId, isAvailable or IsAvailable,
        // with values as numbers, strings or false.
        var (handler, client) = Make<OdooTableAvailabilityApiClient>("""
            {"businessDate":"2024-05-01","tables":[
             {"id":5,"name":false},
             {"tableId":"6","isAvailable":0},
             {"tableId":"7","IsAvailable":"FALSE","isReserved":false,"isOccupied":1,"personsCount":"3"}]}
            """);

        // The current order id goes out as the currentExternalUuid query parameter, URL-encoded,
        // so its space becomes %20.
        var response = await client.GetAvailabilityAsync("token-1", "order 1");

        handler.AssertOdooRequest(HttpMethod.Get, "/api/belrevia/tables/availability");
        Assert.Contains("currentExternalUuid=order%201", handler.LastRequest.RequestUri!.Query);
        Assert.Equal("2024-05-01", response.BusinessDate);
        // Table 5 has no flags and a false name, so its name falls back to the id and it counts as
        // available. Table 6, with isAvailable 0, is unavailable and reported both reserved and
        // occupied. Table 7, with FALSE, isReserved false and isOccupied 1, is occupied only, and
        // its personsCount of 3 as a string parses to 3.
        Assert.Equal(
            new[] { ("5", "5", true, false, false, 0), ("6", "6", false, true, true, 0), ("7", "7", false, false, true, 3) },
            response.Tables.Select(t => (t.Id, t.Name, t.IsAvailable, t.IsReserved, t.IsOccupied, t.PersonsCount)));
    }

    [Fact]
    public async Task Branch_call_center_orders_are_listed_with_false_as_empty_text()
    {
        // customerPhone false must come back as empty text, not as null or the word false.
        var (handler, client) = Make<OdooBranchCallCenterOrdersApiClient>("""{"orders":[{"id":"5","name":"CC/5","customerPhone":false,"amountTotal":120,"revisionNumber":2}]}""");

        var orders = await client.GetOrdersAsync("token-1");

        handler.AssertOdooRequest(HttpMethod.Get, "/api/belrevia/branch/callcenter/orders");
        var order = Assert.Single(orders);
        Assert.Equal(("CC/5", "", 120m, 2), (order.Name, order.CustomerPhone, order.AmountTotal, order.RevisionNumber));
    }

    [Fact]
    public async Task Call_center_transfer_sends_combo_lines_with_their_held_notes_and_then_clears_them()
    {
        var (handler, client) = Make<OdooCallCenterDesktopApiClient>("""{"message":"Transferred CC/9"}""");
        // A note held in CallCenterLineNoteContext for CCT-P1 fills that line's empty note in the
        // body; CCT-P2 keeps its own note.
        CallCenterLineNoteContext.Set("CCT-P1", "no onions");
        var transfer = new CallCenterTransferRequest("44", "delivery", "3", "Z1", "A1", "ring twice", new[]
        {
            new CallCenterTransferLineRequest("CCT-P1", 1m, "", new[] { new CallCenterTransferComboSelectionRequest("G1", "CI1", "P9") }),
            new CallCenterTransferLineRequest("CCT-P2", 2m, "extra sauce")
        });

        var response = await client.TransferAsync(transfer, "token-1");

        handler.AssertOdooRequest(HttpMethod.Post, "/api/belrevia/callcenter/orders/transfer");
        Assert.Contains("\"productId\":\"CCT-P1\",\"qty\":1,\"note\":\"no onions\",\"comboSelections\":[{\"groupExternalId\":\"G1\",\"comboItemId\":\"CI1\",\"productId\":\"P9\"}]", handler.LastBody);
        Assert.Contains("\"productId\":\"CCT-P2\",\"qty\":2,\"note\":\"extra sauce\"", handler.LastBody);
        Assert.Equal("Transferred CC/9", response.Message);
        // After the call, the first line's note is empty and the context returns empty for CCT-P1,
        // so the held note does not reach a later transfer.
        Assert.Equal("", transfer.Lines![0].Note);
        Assert.Equal("", CallCenterLineNoteContext.Get("CCT-P1"));
    }

    [Fact]
    public async Task Call_center_complaint_is_created()
    {
        // complaint.customerPhone is false and must parse to empty text.
        var (handler, client) = Make<OdooCallCenterDesktopApiClient>("""{"created":true,"requiresConfirmation":false,"message":"ok","duplicates":[],"complaint":{"id":"C1","name":"CMP/1","state":"new","customerPhone":false}}""");

        var response = await client.CreateComplaintAsync(new ComplaintCreateRequest("44", "ph-1", "3", "cat-1", "high", "cold food", ""), "token-1");

        handler.AssertOdooRequest(HttpMethod.Post, "/api/belrevia/callcenter/complaints");
        Assert.Contains("\"partnerId\":\"44\"", handler.LastBody);
        Assert.Contains("\"description\":\"cold food\"", handler.LastBody);
        Assert.Equal((true, "CMP/1", ""), (response.Created, response.Complaint!.Name, response.Complaint.CustomerPhone));
    }

    [Fact]
    public async Task Order_is_pushed()
    {
        var (handler, client) = Make<OdooOrdersApiClient>("""{"accepted":true,"remoteOrderId":"501","remoteOrderName":"POS/501","syncState":"synced","message":"ok"}""");
        // The LocalOrder is wrapped in the push request; its order number and line product id must
        // show up in the sent JSON.
        var order = new LocalOrder { LocalOrderNumber = "CSH01-00012", TotalAmount = 80m, Lines = { new LocalOrderLine { ProductExternalId = "10", Qty = 2m } } };

        var response = await client.PushOrderAsync(new PushOrderRequest("DEV-1", "Till 1", order), "token-1");

        handler.AssertOdooRequest(HttpMethod.Post, "/api/belrevia/orders/push");
        Assert.Contains("\"localOrderNumber\":\"CSH01-00012\"", handler.LastBody);
        Assert.Contains("\"productExternalId\":\"10\"", handler.LastBody);
        // The whole response is compared by value in one assertion, covering all five fields.
        Assert.Equal(new PushOrderResponse(true, "501", "POS/501", "synced", "ok"), response);
    }

    [Fact]
    public async Task Manager_approval_is_validated()
    {
        var (handler, client) = Make<OdooManagerApprovalApiClient>("""{"approved":true,"managerId":"3","managerName":"Mona","approvalToken":"appr-1","approvedAtUtc":"2024-05-01T10:00:00Z","message":"ok"}""");

        // The amounts go out as plain numbers; the test checks the shortfall of 10 and the
        // credential.
        var response = await client.ValidateAsync(new ManagerApprovalValidationRequest("DEV-1", "WS1", "Till 1", "ali", "order-1", "shortfall", 100m, 90m, 10m, "1234"), "token-1");

        handler.AssertOdooRequest(HttpMethod.Post, "/api/belrevia/manager/validate");
        Assert.Contains("\"credential\":\"1234\"", handler.LastBody);
        Assert.Contains("\"shortfall\":10", handler.LastBody);
        Assert.Equal((true, "Mona", "appr-1"), (response.Approved, response.ManagerName, response.ApprovalToken));
    }

    [Fact]
    public async Task Customers_are_searched_and_created()
    {
        var (handler, client) = Make<OdooCustomerApiClient>("""{"customers":[{"id":"2","partnerId":"2","name":"Ali Badr","phone":false,"address":"Main St"}]}""");

        // The search text goes on the URL as the query parameter, so its space becomes %20.
        var found = await client.SearchCustomersAsync("ali b", "token-1");

        handler.AssertOdooRequest(HttpMethod.Get, "/api/belrevia/customers/search");
        Assert.Contains("query=ali%20b", handler.LastRequest.RequestUri!.Query);
        Assert.Equal(("Ali Badr", ""), (found.Single().Name, found.Single().Phone));

        // Setting Json makes the same handler answer the next request with a new body.
        handler.Json = """{"customer":{"id":"3","partnerId":"3","name":"Sara","phone":"0111","address":false},"created":true}""";
        var created = await client.CreateCustomerAsync(new CreateCustomerRequest("Sara", "0111", null), "token-1");

        handler.AssertOdooRequest(HttpMethod.Post, "/api/belrevia/customers/create");
        // Exact match: the null address is written as null rather than left out, and the keys are
        // camel case in this order.
        Assert.Equal("""{"name":"Sara","phone":"0111","address":null}""", handler.LastBody);
        Assert.Equal(("3", "", true), (created.Customer.Id, created.Customer.Address, created.Created));
    }

    [Fact]
    public async Task Print_jobs_are_fetched_and_acknowledged_with_the_warning()
    {
        var (handler, client) = Make<OdooPrintJobsApiClient>("""{"jobs":[{"jobId":"J1","orderRef":"CC/1","jobType":"initial","revisionNumber":1,"lines":[{"lineId":"1","productName":"Burger","qty":2,"lineNote":"well done"}]}]}""");

        var jobs = await client.GetPendingPrintJobsAsync("token-1");

        handler.AssertOdooRequest(HttpMethod.Get, "/api/belrevia/print-jobs/pending");
        Assert.Equal(("J1", "Burger", 2m), (jobs.Single().JobId, jobs.Single().Lines[0].ProductName, jobs.Single().Lines[0].Qty));

        handler.Json = """{"accepted":true,"status":"printed","message":"ok"}""";
        // The warning is passed after the cancellation token. It is sent in the body with the job
        // id, which also appears in the path.
        var ack = await client.AckPrintJobAsync("J1", "token-1", default, "paper low");

        handler.AssertOdooRequest(HttpMethod.Post, "/api/belrevia/print-jobs/J1/ack");
        Assert.Equal("""{"jobId":"J1","warningMessage":"paper low"}""", handler.LastBody);
        Assert.Equal(new PrintJobMutationResponse(true, "printed", "ok"), ack);
    }

    [Fact]
    public async Task Event_is_logged()
    {
        // The response is an empty object because LogAsync returns nothing the test inspects.
        var (handler, client) = Make<OdooEventLogApiClient>("{}");

        await client.LogAsync(new EventLogRequest("login", "auth", "info", "Logged in", "", "{}", true), "token-1");

        handler.AssertOdooRequest(HttpMethod.Post, "/api/belrevia/event-log");
        // Exact match on the whole body: camel-case keys in this order, and the success flag as a
        // JSON boolean.
        Assert.Equal("""{"name":"login","eventType":"auth","level":"info","message":"Logged in","details":"","payloadJson":"{}","success":true}""", handler.LastBody);
    }
}
