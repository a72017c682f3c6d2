// STAND-IN FOR THE MALAYSIAN TAX AUTHORITY'S MYINVOIS API. Not the real service and not part of the product.
// Usage: dotnet run --project stubs/myinvois -- --urls http://127.0.0.1:5090
// then put "apiUrl": "http://127.0.0.1:5090" in the Malaysia e-invoicing settings (ConfigJson).
TelsaTia.Stubs.MyInvois.MyInvoisStub.Build(args).Run();
