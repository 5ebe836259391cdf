# `make` builds the bridge and the stand-ins of stubs/ into bin/; `make test` also runs the tests.
all: bin/ExtIOBridge.exe bin/libkernel32.so bin/libextio.so

bin/ExtIOBridge.exe: src/ExtIOBridge.cs src/ExtIOBridge.csproj
	dotnet build src -o bin

bin/libkernel32.so: stubs/kernel32.c
	mkdir -p bin
	gcc -shared -fPIC -O2 -Wall -o $@ $< -ldl

bin/libextio.so: stubs/extio.c
	mkdir -p bin
	gcc -shared -fPIC -O2 -Wall -o $@ $< -lpthread -lm

test: all
	xvfb-run -a dotnet test tests

.PHONY: all test
