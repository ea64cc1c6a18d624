# Builds the C stand-ins in stubs/ and the program, and runs the tests (see README.md).
STUBS = stubs/lib/libkernel32.so stubs/lib/libuser32.so stubs/EDIABAS/Bin/api32.dll

all: $(STUBS)
	dotnet build SGScanner.csproj

stubs/lib/libkernel32.so stubs/lib/libuser32.so: stubs/win32.c
	mkdir -p stubs/lib
	gcc -shared -fPIC -Wall -O2 -o $@ $< -ldl

stubs/EDIABAS/Bin/api32.dll: stubs/api32.c
	gcc -shared -fPIC -Wall -O2 -o $@ $< -ldl

test: all
	LD_LIBRARY_PATH=$(CURDIR)/stubs/lib dotnet test tests

.PHONY: all test
