export class $WebApiBase$ {
    // 返回请求的基础地址
    protected getBaseUrl(defaultUrl: string, baseUrl?: string): string {
        return baseUrl !== undefined ? baseUrl : defaultUrl;
    }

    // 请求前修改参数，如添加token
    protected transformOptions(options: RequestInit): Promise<RequestInit> {
        return Promise.resolve(options);
    }

    // 统一处理返回结果
    protected transformResult(url: string, response: Response, processor: (response: Response) => any): any {
        return processor(response);
    }
}
