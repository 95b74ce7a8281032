# Builds the service, the plug-in example, the Windows session stand-in and the tests; runs them under Mono.
STUB_DIR := $(CURDIR)/stubs/wtsapi32
STUB_SO := $(STUB_DIR)/libwtsapi32.so
SERVICE_DIR := dorvaRen/bin/Debug/net48
STUB_ENV := LD_PRELOAD=$(STUB_SO) LD_LIBRARY_PATH=$(STUB_DIR)

.PHONY: build test run

$(STUB_SO): $(STUB_DIR)/wtsapi32.c
	gcc -Wall -shared -fPIC -o $@ $<

build: $(STUB_SO)
	dotnet build tests/Tests.csproj

test: build
	$(STUB_ENV) MONO_REGISTRY_PATH=$$(mktemp -d) dotnet test tests/Tests.csproj --no-build

run: build
	cd $(SERVICE_DIR) && $(STUB_ENV) mono-service --no-daemon -l:/tmp/dorvaRen.lock dorvaRen.exe
