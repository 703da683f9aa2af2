# make test: the stand-ins, the plug-in and its tests, run under Mono in a virtual display.
# make run ARGS="<share> <token> <file>...": the example host, uploading to stubs/SNSServer,
# which saves into received/ and stops when the window closes.
STUBS = stubs/bin/libuser32.so stubs/bin/libSSMUI.so
PORT = 8765
ARGS =

test: $(STUBS)
	xvfb-run -a dotnet test tests

stubs/bin/libuser32.so: stubs/user32.c
	mkdir -p stubs/bin
	gcc -shared -fPIC -o $@ $< -lX11

stubs/bin/libSSMUI.so: stubs/SSMUI.c
	mkdir -p stubs/bin
	gcc -shared -fPIC -o $@ $<

run: $(STUBS)
	dotnet build example
	dotnet build stubs/SNSServer
	mono stubs/SNSServer/bin/Debug/net48/SNSServer.exe http://127.0.0.1:$(PORT)/ received & \
	SNS_ADDRESS=http://127.0.0.1:$(PORT)/ mono example/bin/Debug/net48/EDCSender.Example.exe $(ARGS); \
	kill $$!

.PHONY: test run
