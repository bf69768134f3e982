// Serves MVC pages; empty route parts default to EppTest and Index.
var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllersWithViews();

var app = builder.Build();
app.MapControllerRoute("default", "{controller=EppTest}/{action=Index}");
app.Run();
