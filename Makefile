# make test: the stand-ins, the plug-in and its tests, run under Mono in a virtual display.
STUBS = stubs/bin/libuser32.so stubs/bin/libSSMUI.so

test: $(STUBS)
	xvfb-run -a dotnet test tests

stubs/bin/libuser32.so: stubs/user32.c
	mkdir -p stubs/bin
	gcc -shared -fPIC -o $@ $< -lX11

stubs/bin/libSSMUI.so: stubs/SSMUI.c
	mkdir -p stubs/bin
	gcc -shared -fPIC -o $@ $<

.PHONY: test
