// STAND-IN: this is not the product's cloud API. It is a small in-memory replacement of the maker's server so that
// the app and the tests can run here: sign-in, plan (billing always answers the free plan; only a test's own call to
// StubState.SetPlan makes a user paid), licence (always refused), heartbeat, cloud save, usage events and the AI page
// analysis (AnalyzeStandIn.cs). Start: dotnet run --project stubs/VallaTec.CloudApiStub -- --urls http://127.0.0.1:8080
using VallaTec.CloudApiStub;

CloudApiStub.Build(args, new StubState()).Run();
