# Builds, serves and tests the System maintenance module (see README.md).
PORT ?= 8080
FCGI_PORT ?= 9000
RUN := $(CURDIR)/.run
SITE_URL := http://127.0.0.1:$(PORT)
PACKAGES := mono-devel mono-fastcgi-server4 nginx-light libmono-sqlite4.0-cil sqlite3 libgdiplus curl

.PHONY: install build db start stop test run

install:
	@missing=$$(for p in $(PACKAGES); do dpkg -s $$p >/dev/null 2>&1 || echo $$p; done); \
	if [ -n "$$missing" ]; then apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends $$missing; fi

bin/SqlServerStandIn.dll: stubs/SqlServerStandIn.cs
	mkdir -p bin
	mcs -target:library -out:$@ -r:System.Data -r:Mono.Data.Sqlite $<

build: install bin/SqlServerStandIn.dll

App_Data/System.db:
	sqlite3 $@ < App_Data/System.sql

db:
	rm -f App_Data/System.db
	$(MAKE) App_Data/System.db

start: build
	mkdir -p $(RUN)
	sed -e 's|@ROOT@|$(CURDIR)|; s|@RUN@|$(RUN)|; s|@PORT@|$(PORT)|; s|@FCGI_PORT@|$(FCGI_PORT)|' host/nginx.conf > $(RUN)/nginx.conf
	fastcgi-mono-server4 /applications=/:$(CURDIR) /socket=tcp:127.0.0.1:$(FCGI_PORT) > $(RUN)/mono.log 2>&1 < /dev/null & echo $$! > $(RUN)/mono.pid
	nginx -p $(RUN) -c $(RUN)/nginx.conf > $(RUN)/nginx.out 2>&1 < /dev/null &
	@for i in $$(seq 120); do curl -sf -o /dev/null $(SITE_URL)/stubs/SignIn.ashx && exit 0; sleep 1; done; echo "the site did not start"; exit 1

stop:
	@for f in $(RUN)/nginx.pid $(RUN)/mono.pid; do \
		[ -f $$f ] || continue; pid=$$(cat $$f); kill $$pid 2>/dev/null; \
		while kill -0 $$pid 2>/dev/null; do sleep 0.2; done; rm -f $$f; done

test: build
	$(MAKE) db
	$(MAKE) start
	SITE_URL=$(SITE_URL) SITE_DB=$(CURDIR)/App_Data/System.db dotnet test tests; status=$$?; $(MAKE) stop; exit $$status

run: build App_Data/System.db
	@trap '$(MAKE) -s stop' INT TERM EXIT; $(MAKE) -s start; echo "Serving $(SITE_URL) until stopped (Ctrl-C)"; while sleep 3600; do :; done
