/*
 * Sets up and starts an ASP.NET Core web API. It registers controllers, a SQL Server database
 * context, JWT bearer authentication, SMS settings with a named HTTP client, and the domain
 * services. All registrations must happen before Build; after that, only middleware and endpoints
 * are added.
 */
using System.Text;
using DairyPro.API.Data;
using DairyPro.API.Models.Settings;
using DairyPro.API.Services;
using DairyPro.API.Services.Interfaces;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddControllers();

builder.Services.AddDbContext<DairyProDbContext>(options =>
    options.UseSqlServer(builder.Configuration.GetConnectionString("DefaultConnection")));

// Issuer, Audience and SecretKey come from this section, and a token is accepted only when all
// three match and it has not expired.
var jwt = builder.Configuration.GetSection("JwtSettings");
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(options =>
    {
        options.TokenValidationParameters = new TokenValidationParameters
        {
            ValidateIssuer           = true,
            ValidIssuer              = jwt["Issuer"],
            ValidateAudience         = true,
            ValidAudience            = jwt["Audience"],
            ValidateLifetime         = true,
            ValidateIssuerSigningKey = true,
            IssuerSigningKey         = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwt["SecretKey"]!))
        };
    });
builder.Services.AddAuthorization();

builder.Services.Configure<SmsSettings>(builder.Configuration.GetSection("SmsSettings"));
// Consumers get this client from IHttpClientFactory by the name "SmsClient".
builder.Services.AddHttpClient("SmsClient");

// Scoped means one instance per HTTP request, shared by everything resolved within that request.
builder.Services.AddScoped<IAuthService,       AuthService>();
builder.Services.AddScoped<ICenterInfoService, CenterInfoService>();
builder.Services.AddScoped<IFarmerService,     FarmerService>();
builder.Services.AddScoped<ICollectionService, CollectionService>();
builder.Services.AddScoped<IRateChartService,  RateChartService>();
builder.Services.AddScoped<IMilkSaleService,   MilkSaleService>();
builder.Services.AddScoped<IFoodService,       FoodService>();
builder.Services.AddScoped<IAdvanceService,    AdvanceService>();
builder.Services.AddScoped<IDeductionService,  DeductionService>();
builder.Services.AddScoped<IInvoiceService,    InvoiceService>();
builder.Services.AddScoped<ISmsService,        SmsService>();
builder.Services.AddScoped<ISmsQueueService,   SmsQueueService>();

var app = builder.Build();

// Authentication must run before authorization so that the user from the token is set when access
// is checked.
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

app.Run();

public partial class Program { }
